using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Valnovan.Tests
{
    /// <summary>
    /// UpdateValnovanTime against a service that answers every ping with one status: a 4xx is not
    /// retried and does not fail open, a 5xx is retried and then fails open, or with fail open off
    /// is not retried again until the interval ends. Settings go to a registry folder of the test's
    /// own.
    /// </summary>
    public class TimeSyncTests
    {
        private class TimeSyncMod : ValnovanAutoPushMod
        {
            public void Sync(LogBuilder log)
            {
                UpdateValnovanTime(log);
            }
        }

        private static int Pings(int status, Action sync)
        {
            int pings = 0;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("https://localhost:44311/");
            listener.Start();
            Thread serve = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        Interlocked.Increment(ref pings);
                        byte[] body = Encoding.UTF8.GetBytes("{\"stat\":\"FAIL\",\"code\":" + status + "00,\"message\":\"refused\"}");
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was closed.
                }
            });
            serve.Start();
            try
            {
                typeof(ValnovanBaseHttpMod).GetField("_lastTimeSync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new DateTime(1970, 1, 1));
                sync();
                return pings;
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void A4xxIsNotRetriedWhileA5xxIsRetriedOncePerInterval()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valnovan-registry-" + Guid.NewGuid().ToString("N")));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ValnovanBaseHttpMod.DefaultConfigKeyPath))
            {
                key.SetValue("IKey", "IKEY");
                key.SetValue("SKey", "skey");
                key.SetValue("AKey", "akey");
                key.SetValue("Host", "localhost:44311");
                key.SetValue("FailOpen", 1, RegistryValueKind.DWord);
            }
            ValnovanBaseHttpMod._client = new ValnovanApiClient("TimeSyncTests", "1", ValnovanBaseHttpMod.DefaultConfigKeyPath);
            TimeSyncMod mod = new TimeSyncMod();

            Assert.Equal(1, Pings(401, () => mod.Sync(new LogBuilder())));
            Assert.Equal(ValnovanBaseHttpMod.TIME_SYNC_RETRIES, Pings(503, () => Assert.Throws<FailOpenException>(() => mod.Sync(new LogBuilder()))));

            // Without fail open the next request in the interval does not retry either.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ValnovanBaseHttpMod.DefaultConfigKeyPath))
            {
                key.SetValue("FailOpen", 0, RegistryValueKind.DWord);
            }
            TimeSyncMod failClosed = new TimeSyncMod();
            Assert.Equal(ValnovanBaseHttpMod.TIME_SYNC_RETRIES, Pings(503, () => { failClosed.Sync(new LogBuilder()); failClosed.Sync(new LogBuilder()); }));
        }
    }
}

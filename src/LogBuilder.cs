/*
 * Collects log text in memory. Debug appends are dropped unless the debug switch in Util is on,
 * while plain appends always go in.
 */
using System.Linq;
using System.Text;

namespace Valnovan
{
	public class LogBuilder
	{
		StringBuilder _builder;

		public LogBuilder()
		{
			_builder = new StringBuilder();
		}

		public void AppendDebugLine(string line)
		{
			if (Util.debugLogging)
			{
				_builder.AppendLine(line);
			}
		}

		public void AppendDebug(string text)
		{
			if (Util.debugLogging)
			{
				_builder.Append(text);
			}
		}

		public void AppendLine(string line)
		{
			_builder.AppendLine(line);
		}

		public void Append(string text)
		{
			_builder.Append(text);
		}

		public override string ToString()
		{
			return (_builder.ToString());
		}
	}
}

<%@ Page Language="C#" ContentType="text/plain" EnableSessionState="false" %>plain text from AD FS

// Plain stand-in for Microsoft.AppCenter, Analytics and Crashes (an analytics service that is not
// here): the calls AppCenterUtil makes, recording and sending nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void SetCountryCode(string countryCode)
        {
        }

        public static void Start(string appSecret, params Type[] services)
        {
        }

        public static Task<Guid?> GetInstallIdAsync() => Task.FromResult<Guid?>(null);
    }

    public class AppCenterException : Exception
    {
        public AppCenterException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
    }

    public class ErrorAttachmentLog
    {
        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) => new ErrorAttachmentLog();
    }
}

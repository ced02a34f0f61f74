/*
 * Turns command-line arguments into a bid or flight id taken from a vmsacars URI. Arguments are
 * scanned in order and the first recognized one wins; if none matches, an empty instance with
 * IsFilled false is returned.
 */
using System;

namespace Acars.Config
{
    public class AppArgs
    {
        public string BidId { get; set; }
        public string FlightId { get; set; }
        public bool IsFilled { get; set; }

        public static AppArgs ParseUriArgs(string[] args)
        {
            var appArgs = new AppArgs();
            foreach (var arg in args)
            {
                if (arg.StartsWith("vmsacars"))
                {
                    // Example: "vmsacars:/bids/42" becomes "bids/42", so BidId is "42";
                    // "vmsacars:flight" leaves FlightId null but still sets IsFilled.
                    var appArg = arg.Replace("vmsacars:", "");
                    if (appArg.StartsWith("/"))
                        appArg = appArg.Substring(1);

                    var argParts = appArg.Split('/');
                    switch (argParts[0].ToUpperInvariant())
                    {
                        case "BID":
                        case "BIDS":
                            appArgs.BidId = argParts.Length > 1 ? argParts[1] : null;
                            appArgs.IsFilled = true;
                            return appArgs;

                        case "FLIGHT":
                        case "FLIGHTS":
                            appArgs.FlightId = argParts.Length > 1 ? argParts[1] : null;
                            appArgs.IsFilled = true;
                            return appArgs;
                    }
                }
            }
            return appArgs;
        }
    }
}

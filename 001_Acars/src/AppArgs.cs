/*
 * Turns command-line arguments into a bid id or a flight id. The first argument that starts with
 * vmsacars and whose first path segment is bid, bids, flight or flights sets the matching id,
 * marks the result filled and returns at once, so any later arguments are ignored.
 */
namespace Acars
{
    public class AppArgs
    {
        public string BidId { get; set; }

        public string FlightId { get; set; }
        public bool IsFilled { get; set; } = false;

        public static AppArgs ParseUriArgs(string[] args)
        {
            var result = new AppArgs();

            foreach (var a in args)
            {
                if (a.StartsWith("vmsacars"))
                {
                    // Replace removes every occurrence, not just a leading one. For example,
                    // vmsacars:/flight/123 becomes /flight/123, and the slash strip below turns it
                    // into flight/123.
                    var argString = a.Replace("vmsacars:", "");

                    //Compatibility with syndicate
                    if (argString.StartsWith("/"))
                    {
                        argString = argString[1..];
                    }

                    var argPart = argString.Split('/');

                    // The match is case-insensitive. Any other first segment falls through to the
                    // next argument, and if nothing matches, IsFilled stays false and both ids
                    // stay null.
                    switch (argPart[0].ToUpperInvariant())
                    {
                        case "BID":
                        case "BIDS":
                            // "vmsacars:bid" with no id segment after it leaves the id null.
                            result.BidId = argPart.Length > 1 ? argPart[1] : null;
                            result.IsFilled = true;
                            return result;
                        case "FLIGHT":
                        case "FLIGHTS":
                            result.FlightId = argPart.Length > 1 ? argPart[1] : null;
                            result.IsFilled = true;
                            return result;
                    }
                }
            }

            return result;
        }
    }
}

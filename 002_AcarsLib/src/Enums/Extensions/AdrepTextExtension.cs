namespace AcarsLib.Enums.Extensions
{
    public static class AdrepTextExtension
    {
        public static string ADREPText(this States me)
        {
            switch (me)
            {
                case States.Initialized:
                    return "INI";
                case States.Boarding:
                    return "BST";
                case States.Pushback:
                    return "PBT";
                case States.TaxiOut:
                    return "TXI";
                case States.Takeoff:
                    return "TOF";
                case States.Enroute:
                    return "ENR";
                case States.Approach:
                    return "APR";
                case States.Final:
                    return "FIN";
                case States.Landed:
                    return "LAN";
                case States.TaxiIn:
                    return "TXI";
                case States.Arrived:
                    return "ONB";
                case States.NotRunning:
                    return "NR";
                case States.Cancelled:
                    return "CNL";
                case States.Filed:
                    return "FIL";
                default:
                    return "INI";
            }
        }
    }
}

/*
 * Plain data holder for an ILS: frequency as text, heading, slope, identifier and name.
 */
namespace AcarsLib.SimObjects
{
    public class FsILSInfo
    {
        public string Frequency { get; set; }
        public double Heading { get; set; }
        public double Slope { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }

    }
}

/*
 * Plain record of an identifier with latitude, longitude, distance, _altura and ICAO code; its
 * strings start as null.
 */
namespace CyvaNia.Shared
{
    public class veocr
    {
        public string _ident { get; set; }
        public double _latitude { get; set; }
        public double _longitude { get; set; }
        public double _distance { get; set; }
        public double _altura { get; set; }
        public string _icaocode { get; set; }
    }
}

/*
 * Plain data holder for a postal address, serialized as part of each student record sent to
 * MyBrivoza.
 */
namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaApiAddress
    {
        public string DoorNumber { get; set; }
        public string Floor { get; set; }
        public string Street { get; set; }
        public string TownCouncil { get; set; }
        public string ZipCode { get; set; }
        public string ZipCodeExtension { get; set; }
    }
}

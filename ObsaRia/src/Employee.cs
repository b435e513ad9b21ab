/*
 * Plain data holder for a person's name, street address, zip code, city, country and image string,
 * with no logic.
 */
namespace ObsaRia
{
    /// <summary>
    /// Employee, a simple data structure class
    /// </summary>
    public class Employee
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Image { get; set; }
    }
}

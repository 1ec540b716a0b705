/*
 * Holds one entry of the contact list the service returns.
 */
namespace xScan
{
    public class Contact
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string Address { get; set; }
    }
}

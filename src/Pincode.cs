/*
 * Pincode issued by the service, read from the JSON answer's code field.
 */
namespace FenleNex.Win.SharedDependencies.Connect
{
    public class Pincode
    {
        public string Code { get; set; }
    }
}

/*
 * Plain holder pairing a module's Name with its Number, both as strings.
 */
namespace AlnoVio.Core.Models
{
    public class Module
    {
        public string Name { get; set; }
        public string Number { get; set; }
    }
    
}

/*
 * Holds a nation's Name and Ioc3. ToString prints "Nation: " followed by the Ioc3 alone.
 */
namespace Time.NETConnector.Dto
{
    public class NationDto : IDto
    {
        public string Name { get; set; }
        public string Ioc3 { get; set; }

        public override string ToString()
        {
            return "Nation: " + Ioc3;
        }
    }
}

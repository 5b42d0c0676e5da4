/*
 * Describes one registration field: its id, its FieldType, view properties as string pairs, and a
 * nested validation object whose only rule is Required.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Dto
{
    public class RegistrationFieldDto : IDto
    {
        public class ValidationDto
        {
            public bool Required { get; set; }
        }

        public string Id { get; set; }
        public FieldType Type { get; set; }
        // view properties of the field, e.g. its "label"
        public IDictionary<string, string> View { get; set; }
        public ValidationDto Validation { get; set; }
    }
}

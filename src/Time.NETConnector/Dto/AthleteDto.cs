/*
 * Athlete record with id, names, gender and nation; ToString puts all five on one line.
 */
using System;

namespace Time.NETConnector.Dto
{
    public class AthleteDto : IDto
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public GenderDto Gender { get; set; }
        public NationDto Nation { get; set; }

        public override string ToString()
        {
            // Gender and Nation go through their own ToString, and a null one prints as empty
            // text.
            return String.Format("Athlete: Id={0}, Firstname={1}, Lastname={2}, {3}, {4}", Id, FirstName, LastName, Gender, Nation);
        }
    }
}

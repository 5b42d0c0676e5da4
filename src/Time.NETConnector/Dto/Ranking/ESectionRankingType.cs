/*
 * Lists section ranking kinds; SPEED comes first, so it is the zero default.
 */
namespace Time.NETConnector.Dto.Ranking
{
    public enum ESectionRankingType
    {
        SPEED, SECTION_TIME, SPLIT_TIME
    }
}

/*
 * Pairs a user's id with that user's timing-point balance.
 */
namespace Time.NETConnector.Dto
{
    public class TimingPointBalanceDto : IDto
    {
        public string UserId { get; set; }
        public int Balance { get; set; }
    }
}

/*
 * Exception for invalid membership campaign price data, with a fixed Chinese message.
 */
namespace Prirovia.Desktop.Account;

public sealed class MembershipCampaignContractException : Exception
{
    public MembershipCampaignContractException()
        : base("活动价数据无效。")
    {
    }
}

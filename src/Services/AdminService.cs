namespace LansaNex.Services;

/// <summary>Stats globales + utilisateur (vue admin).</summary>
public class AdminStats
{
    /// <summary>
    /// Counters from the admin statistics; the fields are public and have no validation.
    /// </summary>
    public int Users, Devices, Benchmarks, Paying, Free, Pro, Premium;
    public int Referrals, ReferralsPaid;
}
public class AdminUser
{
    public string Id = "", Email = "", Tier = "Free", Country = "", CreatedAt = "";
    public bool IsAdmin;
    public int Devices, Benches;
}
public class AdminPayment { public string Email = "", Tier = "", CreatedAt = ""; }
public class AdminGift
{
    public string Code = "", Tier = "", Status = "", RedeemedEmail = "", CreatedAt = "";
    /// <summary>
    /// Days and ValueCents default to 0 when not set.
    /// </summary>
    public int Days, ValueCents;
}

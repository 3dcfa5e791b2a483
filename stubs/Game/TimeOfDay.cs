// Stand-in for the game's TimeOfDay: the profit quota, what has been sold toward it, the days
// left until the deadline, and the quota monitor's text.
using Unity.Netcode;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public int profitQuota;
    public int quotaFulfilled;
    public int daysUntilDeadline;
    // The global clock's time when the day ends.
    public float globalTimeAtEndOfDay;
    // What the ship's quota monitor shows.
    public string profitQuotaText = "";

    void Awake()
    {
        Instance = this;
        UpdateProfitQuotaCurrentTime();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void UpdateProfitQuotaCurrentTime()
    {
        profitQuotaText = "PROFIT QUOTA: $" + quotaFulfilled + " / $" + profitQuota + "\nDEADLINE: " + daysUntilDeadline + " days";
    }
}

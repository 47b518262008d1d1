namespace DalleRio;

/// <summary>The business screens that <see cref="BusinessView"/> shows, one per sidebar item.</summary>
public enum BusinessArea
{
    Home,
    Purchases,
    Cash,
    Employees,
    Accounting,
    Reports,
}

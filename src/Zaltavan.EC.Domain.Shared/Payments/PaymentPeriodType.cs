namespace Zaltavan.EC.Payments
{
    /// <summary>
    /// Period a subscription payment buys. The values of the day, week, month and year periods are day
    /// counts (the code computes with them: 30..330 in steps of 30 are months, 365 is a year).
    /// Test is the hourly price; Periodic lasts Resource.PeriodicDayCount days; Customized has a free price and dates.
    /// </summary>
    public enum PaymentPeriodType
    {
        Test = 0,
        DailyPrice = 1,
        WeeklyPrice = 7,
        MonthlyPrice = 30,
        YearlyPrice = 365,
        Periodic = 1000,
        Customized = 9999
    }
}

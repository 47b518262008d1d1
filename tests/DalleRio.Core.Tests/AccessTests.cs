namespace DalleRio.Core.Tests;

/// <summary>
/// Each test builds its own TestStore and disposes it, so no state carries over between cases.
/// </summary>
public class AccessTests
{
    [Fact]
    public void ManagerIsSetUpOnceAndSignsInWithTheCurrentPasswordOnly()
    {
        using var store = new TestStore();
        Assert.False(store.Db.HasManagerPassword());
        var manager = store.Manager();

        Assert.True(manager.IsManager && store.Db.HasManagerPassword());
        // Once a manager password exists, setting up a manager again is refused rather than
        // overwriting it.
        Assert.Throws<ShopException>(() => store.Db.SetUpManager("كلمة سر تانية طويلة"));
        Assert.True(store.Db.SignInManager(TestStore.ManagerPassword).IsManager);
        Assert.Throws<ShopException>(() => store.Db.SignInManager("كلمة سر غلط طويلة"));
        Assert.Throws<ShopException>(() => store.Db.ChangeManagerPassword(manager, "كلمة سر غلط طويلة", "كلمة سر جديدة 2027"));
        store.Db.ChangeManagerPassword(manager, TestStore.ManagerPassword, "كلمة سر جديدة 2027");
        // After the change only the new password works; the old one is refused.
        Assert.Throws<ShopException>(() => store.Db.SignInManager(TestStore.ManagerPassword));
    }

    [Fact]
    public void BadgeSignsInAnActiveEmployeeWithTheirSectionsAndRefusesAStoppedOne()
    {
        using var store = new TestStore();
        var employee = store.Db.SaveEmployee(null, "سارة", true, ShopSection.Cashier | ShopSection.Inventory);

        var session = store.Db.SignInEmployeeBadge(employee.Barcode);

        Assert.Equal(("سارة", false), (session.Name, session.IsManager));
        Assert.True(session.CanAccess(ShopSection.Inventory));
        Assert.False(session.CanAccess(ShopSection.Purchases));
        // Saving with active false stops the employee, and the badge is refused after that.
        store.Db.SaveEmployee(employee.Id, "سارة", false, employee.Sections);
        Assert.Throws<ShopException>(() => store.Db.SignInEmployeeBadge(employee.Barcode));
    }

    [Fact]
    public void EmergencySignInNeedsTheEmployeesOwnPassword()
    {
        using var store = new TestStore();
        var employee = store.Db.SaveEmployee(null, "كريم", true, ShopSection.Cashier, "طوارئ-1234");

        Assert.Equal(employee.Id, Assert.Single(store.Db.EmergencyEmployees()).Id);
        Assert.Equal(employee.Id, store.Db.SignInEmployeeEmergency(employee.Id, "طوارئ-1234").Employee!.Id);
        Assert.Throws<ShopException>(() => store.Db.SignInEmployeeEmergency(employee.Id, "طوارئ-9999"));
    }

    [Fact]
    public void NewEmployeeGetsA99BadgeAndOnlyStaffSections()
    {
        using var store = new TestStore();
        var employee = store.Db.SaveEmployee(null, "منى", true);

        // Generated badges are "99" followed by exactly eight digits.
        Assert.Matches("^99[0-9]{8}$", employee.Barcode);
        Assert.Equal(employee, store.Db.FindEmployeeBarcode(employee.Barcode));
        // Staff may not hold Settings and must hold at least one section.
        Assert.Throws<ShopException>(() => store.Db.SaveEmployee(null, "منى", true, ShopSection.Settings));
        Assert.Throws<ShopException>(() => store.Db.SaveEmployee(null, "منى", true, ShopSection.None));
        // Once a manager has been set up, the same save that succeeded at the start is refused.
        store.Manager();
        Assert.Throws<ShopException>(() => store.Db.SaveEmployee(null, "منى", true));
    }

    [Fact]
    public void EmployeeListPagesBySixty()
    {
        using var store = new TestStore();
        // Sixty-one employees fill one full page of 60 plus a second page of 1.
        for (var number = 0; number < 61; number++) store.Db.SaveEmployee(null, "موظف " + number, true);

        var first = store.Db.Employees(0);
        var second = store.Db.Employees(1);

        Assert.Equal((60, true), (first.Rows.Count, first.More));
        Assert.Equal((1, false), (second.Rows.Count, second.More));
        // The first-saved employee lands on the second page, so the list is not in save order.
        Assert.Equal("موظف 0", second.Rows[0].Name);
    }
}

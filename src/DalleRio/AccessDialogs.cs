/*
 * Shows the modal sign-in, first-run setup and password-change dialogs, each built on a
 * BusinessForm. Every save callback reads the typed secret, runs the blocking ShopDatabase call on
 * the thread pool, and stores the resulting session in a captured local. A dialog returns that
 * session only when ShowDialog reports true, and null when the user cancels. SignIn opens the
 * manager and emergency dialogs as its own child windows and closes itself with their session.
 * Failed sign-ins are delayed before the error is rethrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DalleRio.Core;

namespace DalleRio;

internal static class AccessDialogs
{
    /// <summary>
    /// SignInEmergency passes this record's property name "Label" to form.Choice as a string, so
    /// renaming Label means changing that string too.
    /// </summary>
    private sealed record EmployeeChoice(long Id, string Name)
    {
        public string Label => $"{Name} · رقم {Id}";
    }

    /// <summary>
    /// On first run, the confirmation is checked before the database is touched, so a mismatch
    /// never reaches SetUpManager.
    /// </summary>
    public static ShopSession? SetUpManager(ShopDatabase db)
    {
        var form = new BusinessForm("إعداد حساب المدير", 500, "ShieldIcon") { WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen };
        form.Hint("اختار كلمة سر للمدير من 12 حرف أو أكتر. هتستخدمها لإدارة الموظفين والإعدادات.");
        var password = form.Secret("كلمة سر المدير");
        var confirmation = form.Secret("تأكيد كلمة السر");
        ShopSession? session = null;
        form.AddSave("حفظ ودخول", async () =>
        {
            var value = Match(password.Password, confirmation.Password);
            session = await Task.Run(() => db.SetUpManager(value));
        });
        form.Loaded += (_, _) => password.Focus();
        return form.ShowDialog() == true ? session : null;
    }

    public static ShopSession? SignIn(ShopDatabase db)
    {
        var form = new BusinessForm("تسجيل الدخول", 530, "ShieldIcon") { WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen };
        form.Hint("امسح بطاقة الموظف أو اختار طريقة دخول من الأزرار بالأسفل.");
        var badge = form.Field("باركود الموظف", "", 80);
        // When the badge field becomes enabled again while the form is visible, focus goes back to
        // it so the next scan lands there.
        badge.IsEnabledChanged += (_, _) =>
        {
            if (badge.IsEnabled && form.IsVisible)
                badge.Focus();
        };
        ShopSession? session = null;
        form.AddSave("دخول بالباركود", async () =>
        {
            // The code is read before the field is cleared, so the field is empty for the next
            // scan even if sign-in fails.
            var code = badge.Text;
            badge.Clear();
            session = await Authenticate(() => db.SignInEmployeeBadge(code));
        });
        // The child dialogs return null when cancelled, and Finish ignores null, so backing out of
        // them leaves this sign-in form open.
        form.Button("دخول المدير", () => Finish(SignInManager(form, db)));
        form.Button("دخول الطوارئ", () => Finish(SignInEmergency(form, db)));
        form.Loaded += (_, _) => badge.Focus();
        return form.ShowDialog() == true ? session : null;

        // Setting DialogResult to true closes this modal form and makes ShowDialog return true, so
        // the outer return hands back the session from the child dialog.
        void Finish(ShopSession? result)
        {
            if (result is null)
                return;
            session = result;
            form.DialogResult = true;
        }
    }

    private static ShopSession? SignInManager(System.Windows.Window owner, ShopDatabase db)
    {
        var form = new BusinessForm("دخول المدير", 500, "ShieldIcon") { Owner = owner };
        var password = form.Secret("كلمة سر المدير");
        ShopSession? session = null;
        form.AddSave("دخول", async () =>
        {
            var value = password.Password;
            // The password box is cleared before the sign-in call is awaited, so the secret leaves
            // the box whether or not sign-in succeeds.
            password.Clear();
            session = await Authenticate(() => db.SignInManager(value));
        });
        form.Loaded += (_, _) => password.Focus();
        return form.ShowDialog() == true ? session : null;
    }

    private static ShopSession? SignInEmergency(System.Windows.Window owner, ShopDatabase db)
    {
        var form = new BusinessForm("دخول الطوارئ للموظف", 500, "ShieldIcon") { Owner = owner };
        var employees = db.EmergencyEmployees().Select(row => new EmployeeChoice(row.Id, row.Name)).ToArray();
        // With no employees listed, the dialog shows only a hint and a close button and returns
        // null, so SignIn stays open.
        if (employees.Length == 0)
        {
            form.Hint("المدير يقدر يفعّل دخول الطوارئ من شاشة الموظفين.");
            form.AddClose();
            form.ShowDialog();
            return null;
        }
        var account = form.Choice("الموظف", employees, "Label");
        var password = form.Secret("كلمة سر الطوارئ");
        ShopSession? session = null;
        form.AddSave("دخول", async () =>
        {
            // This rejects the save when no employee is selected in the list, before any password
            // is read.
            if (account.SelectedItem is not EmployeeChoice employee)
                throw new ShopException("اختار الموظف.");
            var value = password.Password;
            password.Clear();
            session = await Authenticate(() => db.SignInEmployeeEmergency(employee.Id, value));
        });
        return form.ShowDialog() == true ? session : null;
    }

    /// <summary>
    /// Returns true only when the change was saved and the dialog was accepted. The current
    /// password is passed to the database together with the new one.
    /// </summary>
    public static bool ChangeManagerPassword(System.Windows.Window owner, ShopDatabase db, ShopSession manager)
    {
        var form = new BusinessForm("تغيير كلمة سر المدير", 500, "ShieldIcon") { Owner = owner };
        var current = form.Secret("كلمة السر الحالية");
        var password = form.Secret("كلمة السر الجديدة");
        var confirmation = form.Secret("تأكيد كلمة السر الجديدة");
        // This callback is not async and returns the Task.Run task directly, so exceptions from
        // Match are thrown synchronously, before any background work starts.
        form.AddSave("حفظ كلمة السر", () =>
        {
            var oldValue = current.Password;
            var newValue = Match(password.Password, confirmation.Password);
            return Task.Run(() => db.ChangeManagerPassword(manager, oldValue, newValue));
        });
        form.Loaded += (_, _) => current.Focus();
        return form.ShowDialog() == true;
    }

    /// <summary>
    /// The != comparison is ordinal and exact, so for example "abc" and "abc " do not match.
    /// </summary>
    private static string Match(string password, string confirmation)
    {
        if (password != confirmation)
            throw new ShopException("كلمتا السر لازم يكونوا متطابقين.");
        return password;
    }

    /// <summary>
    /// Runs the sign-in on the thread pool. If it throws ShopException, waits 700 ms and rethrows
    /// with the original stack, which slows repeated wrong attempts. Any other exception propagates
    /// at once, with no delay.
    /// </summary>
    private static async Task<ShopSession> Authenticate(Func<ShopSession> signIn)
    {
        try
        {
            return await Task.Run(signIn);
        }
        catch (ShopException)
        {
            await Task.Delay(700);
            throw;
        }
    }
}

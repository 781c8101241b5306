// Example host of the system service views (052 UI/): does the host program's part and no more. It fills the service
// container with the plug-ins the forms take from it (communication service, system service, icon manager, application
// info, messages), opens the route forms (registered routes, broadcast search, routes of the local target) and the target
// form (system states) against the router host whose loopback port AmsConfiguration__LoopbackPort names, and closes them
// after --exit-after seconds (default: they stay open until closed), printing the rows each shows when it closes.
// Exit code 0 when every form was shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TwinCAT;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.SystemService;
using TwinCAT.SystemService.UI;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        int exitAfter = 0;
        int index = Array.IndexOf(args, "--exit-after");
        if (index >= 0 && index + 1 < args.Length)
        {
            exitAfter = int.Parse(args[index + 1]);
        }

        // The host's part: the plug-ins the forms take from ServiceContainer.Instance.
        SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();
        SingletonPlugIn<ApplicationInfoService>.GetInstanceOrThrow();
        SingletonPlugIn<SystemMessageService>.GetInstanceOrThrow();
        SystemServiceClass systemService = SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow();
        SingletonPlugIn<SystemServiceIconManager>.GetInstanceOrThrow();
        foreach (PlugInInfo info in ServiceContainer.Instance)
        {
            Console.WriteLine($"service: {info}");
        }
        Console.WriteLine($"routes of the local system: {string.Join(", ", systemService.ActualRoutes.Select(r => r.ToString()))}");

        Application.EnableVisualStyles();
        RegisteredRoutesForm routes = new RegisteredRoutesForm();
        routes.SetLocalTargets();
        var forms = new List<Form>
        {
            routes,
            new BroadcastSearchForm(RouteTarget.Local),
            new RemoteRoutesForm(RouteTarget.Local),
            new SystemStateForm(),
        };
        var shown = new HashSet<Form>();
        var context = new ApplicationContext();
        foreach (Form form in forms)
        {
            form.Shown += (sender, e) =>
            {
                shown.Add(form);
                Console.WriteLine($"shown: {form.GetType().Name} '{form.Text}'");
            };
            form.FormClosing += (sender, e) => Console.WriteLine($"closing: {form.GetType().Name} {describe(form)}");
            form.FormClosed += (sender, e) =>
            {
                if (forms.All(f => f.IsDisposed || !f.Visible))
                {
                    context.ExitThread();
                }
            };
            form.Show();
        }
        if (exitAfter > 0)
        {
            var timer = new System.Windows.Forms.Timer { Interval = exitAfter * 1000 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                foreach (Form form in forms.ToArray())
                {
                    form.Close();
                }
                context.ExitThread();
            };
            timer.Start();
        }
        Application.Run(context);
        Console.WriteLine($"{shown.Count} of {forms.Count} forms shown");
        return shown.Count == forms.Count ? 0 : 1;
    }

    /// <summary>The rows of the list views of a form (the routes and targets it shows).</summary>
    private static string describe(Control control)
    {
        var rows = new List<string>();
        collect(control, rows);
        return "[" + string.Join("; ", rows) + "]";
    }

    private static void collect(Control control, List<string> rows)
    {
        if (control is ListView list)
        {
            rows.AddRange(list.Items.Cast<ListViewItem>().Select(item => string.Join(" | ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        }
        foreach (Control child in control.Controls)
        {
            collect(child, rows);
        }
    }
}

// Does the installer's part for one custom action: fills a Session with the CustomActionData and the
// given properties, runs the action, and prints its result, every property and each filled list.
// dotnet run --project example -- <CustomAction> "<CustomActionData>" [PROPERTY=value …]
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

var actions = typeof(ZenveTo.CustomActions).GetMethods()
    .Where(m => m.GetCustomAttribute<CustomActionAttribute>() != null)
    .ToDictionary(m => m.Name);

if (args.Length == 0 || !actions.TryGetValue(args[0], out var action))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <CustomAction> \"<CustomActionData>\" [PROPERTY=value …]");
    Console.Error.WriteLine("custom actions: " + string.Join(", ", actions.Keys));
    return 1;
}

var session = new Session();
session["CustomActionData"] = args.ElementAtOrDefault(1) ?? "";
foreach (var property in args.Skip(2).Select(a => a.Split('=', 2)))
    session[property[0]] = property[1];

var result = action.Invoke(null, new object[] { session });

Console.WriteLine($"ActionResult: {result}");
foreach (var (name, value) in session.Properties)
    Console.WriteLine($"{name}={value}");
foreach (var (name, items) in session.ControlItems)
    Console.WriteLine($"{name} items: {string.Join(" | ", items)}");
return 0;

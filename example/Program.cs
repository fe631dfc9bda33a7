// The calling program's part: refresh, then read each screen file, index.html first since it pins the version.
using System.Text;

await Screen.Refresh(TimeSpan.FromSeconds(3));
foreach (var rel in args.Length > 0 ? args : new[] { "index.html" }) {
    var bytes = Screen.Read(rel);
    Console.WriteLine(bytes == null ? $"{rel}: frozen copy" : Encoding.UTF8.GetString(bytes));
}

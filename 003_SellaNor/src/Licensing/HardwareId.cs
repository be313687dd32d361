using System.Security.Cryptography;
using System.Text;

namespace SellaNor.Licensing;

/// <summary>
/// Bu makinenin kararlı kimliği: makine adı + işletim sisteminin makine kimliği
/// (Linux: /etc/machine-id, Windows: MachineGuid) özetinin ilk 10 baytı, "XXXX-XXXX-XXXX-XXXX-XXXX".
/// </summary>
public static class HardwareId
{
    /// <summary>
    /// Computed once per process, so the id stays fixed while the program runs even if the machine
    /// name changes.
    /// </summary>
    private static readonly Lazy<string> Value = new(Compute);

    public static string Current => Value.Value;

    private static string Compute()
    {
        // The machine name is upper-cased, so a rename that only changes letter case keeps the
        // same id.
        string material = Environment.MachineName.ToUpperInvariant() + "|" + MachineId();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // The first 10 bytes give 20 hex characters, which become five groups of four.
        string hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string MachineId()
    {
        // Any failure here (missing key, unreadable file) yields "" instead of throwing.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return k?.GetValue("MachineGuid") as string ?? "";
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
        }
        catch (Exception) { }
        return "";
    }
}

/*
 * Windows Installer entry points: listing, by index, the products that share an upgrade code, and
 * reading a product property into a caller-sized buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace UpdaterService
{
    internal static class WinApi
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int productWithUpgradeCodeIndex, StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
    }
}

/*
 * Holds the printer queue and width, plus cash drawer settings, which default to disabled and 9600
 * baud.
 */
namespace DalleRio.Core;

public sealed record PrinterSettings(
    string Queue,
    int Width,
    CashDrawerMode DrawerMode = CashDrawerMode.Disabled,
    string DrawerPort = "",
    int DrawerBaudRate = 9600,
    int DrawerPin = 0);

public enum CashDrawerMode
{
    Disabled = 0,
    PrinterPulse = 1,
    Serial = 2,
}

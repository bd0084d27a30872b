// Stand-in for MaterialDesignThemes.Wpf.PackIconKind (the package is not served here): only the icon
// names that ERP.Virtual passes.
namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Numbered from 0 in this order, unlike the library's much longer enum, so the values differ.
/// </summary>
public enum PackIconKind
{
    Account, AccountGroup, AccountMultiple, AccountTie, AlertCircleOutline, Bank, BankCheck, BookOpen,
    BookOpenPageVariant, CalendarRange, CartArrowDown, CartOutline, CashCheck, CashClock, CashMinus,
    CashMultiple, CashPlus, ChartArc, ChartLine, ChartPie, CheckCircleOutline, ClipboardList,
    ClipboardListOutline, ClipboardText, CloudDownloadOutline, Cog, CogOutline, CreditCardOutline, Crown,
    CurrencyUsd, DatabaseSync, Domain, EmailFastOutline, FamilyTree, FileCertificate, FileChart,
    FileChartOutline, FileDocument, FileDocumentEdit, FileDocumentEditOutline, FileDocumentMultipleOutline,
    FileDocumentOutline, FolderMultiple, FormatListChecks, Handshake, KeyOutline, Package, PackageVariant,
    PackageVariantClosed, ScaleBalance, ShieldAccount, SwapVertical, TagMultiple, TextBoxSearch, Toolbox,
    Truck, TruckDelivery, TruckFast, TruckOutline, ViewDashboard, Warehouse, Wrench
}

namespace ERP.Virtual.Helpers;

/// <summary>
/// Tipos de máscara fiscal suportados pelos formatadores inline (TextBox).
/// </summary>
public enum FiscalMaskType
{
    /// <summary>
    /// The member comments show each digit mask. None is 0, so it is the default value.
    /// </summary>
    None = 0,
    NCM,   // 0000.00.00
    CEST,  // 00.000.00
    CST,   // 0000
    CFOP   // 0.000
}

/// <summary>
/// Tipo de caixa aplicada ao texto.
/// </summary>
public enum TextCaseType
{
    /// <summary>
    /// None is 0, so by default the text case is left unchanged.
    /// </summary>
    None = 0,
    TitleCase,
    UpperCase,
    LowerCase
}

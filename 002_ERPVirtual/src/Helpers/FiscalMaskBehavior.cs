using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace ERP.Virtual.Helpers;

/// <summary>
/// Behavior de máscara fiscal para TextBoxes que aceitam apenas dígitos e formatação particular.
///
/// Casos suportados (controlados pela propriedade <see cref="MaskType"/>):
///   - <see cref="Helpers.FiscalMaskType.NCM"/>  → "####.##.##"  (ex: 0201.30.00)
///   - <see cref="Helpers.FiscalMaskType.CEST"/> → "##.###.##"   (ex: 01.061.00)
///   - <see cref="Helpers.FiscalMaskType.CST"/>  → bloqueio numérico puro (sem máscara)
///   - <see cref="Helpers.FiscalMaskType.CFOP"/> → bloqueio numérico puro (sem máscara)
///
/// Suporte a Ctrl+V: o texto colado tem os demais caracteres removidos e a máscara
/// é reaplicada automaticamente.
/// </summary>
public class FiscalMaskBehavior : Behavior<TextBox>
{
    // ──────────────────────────── Dependency Properties ────────────────────────────

    /// <summary>Tipo de máscara a aplicar.</summary>
    public static readonly DependencyProperty MaskTypeProperty =
        DependencyProperty.Register(
            nameof(MaskType),
            typeof(FiscalMaskType),
            typeof(FiscalMaskBehavior),
            new PropertyMetadata(FiscalMaskType.None));

    public FiscalMaskType MaskType
    {
        get => (FiscalMaskType)GetValue(MaskTypeProperty);
        set => SetValue(MaskTypeProperty, value);
    }

    // ──────────────────────────── Attach / Detach ─────────────────────────────────

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewTextInput += OnPreviewTextInput;
        AssociatedObject.PreviewKeyDown   += OnPreviewKeyDown;
        AssociatedObject.TextChanged      += OnTextChanged;
        DataObject.AddPastingHandler(AssociatedObject, OnPaste);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
        AssociatedObject.PreviewKeyDown   -= OnPreviewKeyDown;
        AssociatedObject.TextChanged      -= OnTextChanged;
        DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
    }

    // ──────────────────────────── Handlers ────────────────────────────────────────

    /// <summary>Bloqueia qualquer caractere que não seja dígito.</summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // IsAllDigits is false for empty text, so an empty composition is also marked handled.
        e.Handled = !IsAllDigits(e.Text);
    }

    /// <summary>Ctrl+V — remove caracteres não-dígitos do texto colado.</summary>
    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var pasted = (string)e.DataObject.GetData(typeof(string))!;
            // After stripping, only digits remain. The check below cancels only a paste with no
            // digits at all. Text like "0201.30.00" is pasted as is, and OnTextChanged then strips
            // and reformats it.
            var digits = StripMask(pasted);
            if (!IsAllDigits(digits))
                e.CancelCommand();
        }
        else
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Ao pressionar Backspace imediatamente após um ponto (caractere de máscara),
    /// pula esse caractere e apaga o dígito anterior — evitando travamento.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When the character before the caret is '.' or '/', this key press only moves the caret
        // left of it and is consumed. The digit before it goes on the next Backspace.
        if (e.Key != Key.Back) return;

        var tb = AssociatedObject;
        // Só age quando não há seleção e o cursor está numa posição válida
        if (tb.SelectionLength > 0) return;

        int pos = tb.SelectionStart;
        if (pos <= 0) return;

        char charBeforeCursor = tb.Text[pos - 1];
        if (charBeforeCursor == '.' || charBeforeCursor == '/')
        {
            // Move cursor para antes do separador → Backspace apaga o dígito anterior
            tb.SelectionStart = pos - 1;
            e.Handled = true;
        }
    }

    private bool _updating;

    /// <summary>
    /// Aplica a máscara em tempo real a cada alteração do texto.
    /// Preserva a posição do cursor relativa aos dígitos (ignora separadores).
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting tb.Text below raises TextChanged again. This flag makes that nested call return
        // at once, so the mask is applied only once per edit.
        if (_updating) return;
        _updating = true;

        var tb = AssociatedObject;

        // Conta quantos dígitos estão antes do cursor atual
        int cursorPos  = tb.SelectionStart;
        var rawFull    = StripMask(tb.Text);
        var formatted  = ApplyMask(rawFull);

        if (tb.Text != formatted)
        {
            // Encontra a posição do cursor depois da formatação (baseada em dígitos)
            int digitsBeforeCursor = CountDigits(tb.Text, cursorPos);
            tb.Text = formatted;
            tb.SelectionStart = DigitIndexToPosition(formatted, digitsBeforeCursor);
        }

        _updating = false;
    }

    // ──────────────────────────── Máscaras ────────────────────────────────────────

    private string ApplyMask(string digits) => MaskType switch
    {
        FiscalMaskType.NCM  => ApplyPattern(digits, "####.##.##"),
        FiscalMaskType.CEST => ApplyPattern(digits, "##.###.##"),
        FiscalMaskType.CST  => digits,   // sem máscara, apenas numérico
        FiscalMaskType.CFOP => digits,   // sem máscara, apenas numérico
        _                   => digits,
    };

    private static string ApplyPattern(string digits, string pattern)
    {
        var sb = new StringBuilder();
        int di = 0;
        // The loop stops when digits run out, so a separator is written only when another digit
        // follows. For NCM, "020130" gives "0201.30". Digits beyond the pattern's '#' slots are
        // dropped: nine digits give eight.
        for (int pi = 0; pi < pattern.Length && di < digits.Length; pi++)
        {
            char p = pattern[pi];
            if (p == '#')
            {
                sb.Append(digits[di++]);
            }
            else
            {
                sb.Append(p);
                if (di >= digits.Length) break; // não avança além do fim
            }
        }
        // This removes any separator left at the end so the text never ends in '.' or '/'.
        return sb.ToString().TrimEnd('.', '/');
    }

    /// <summary>Remove tudo que não for dígito.</summary>
    private static string StripMask(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
            if (char.IsDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static bool IsAllDigits(string text)
    {
        foreach (var c in text)
            if (!char.IsDigit(c)) return false;
        // Empty text counts as not digits.
        return text.Length > 0;
    }

    /// <summary>Conta dígitos reais até uma posição de caractere no texto formatado.</summary>
    private static int CountDigits(string text, int upToIndex)
    {
        int count = 0;
        for (int i = 0; i < upToIndex && i < text.Length; i++)
            if (char.IsDigit(text[i])) count++;
        return count;
    }

    /// <summary>
    /// Converte a N-ésima posição de dígito em índice de caractere no texto formatado.
    /// </summary>
    private static int DigitIndexToPosition(string formatted, int digitCount)
    {
        // Zero digits before the caret puts it at the start. A count larger than the digits
        // present puts it at the end.
        if (digitCount <= 0) return 0;

        int found = 0;
        for (int i = 0; i < formatted.Length; i++)
        {
            if (char.IsDigit(formatted[i])) found++;
            if (found == digitCount) return i + 1;
        }
        return formatted.Length;
    }
}

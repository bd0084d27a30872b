using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.Virtual.Helpers;

using Microsoft.Xaml.Behaviors;
public class MaskBehavior : Behavior<TextBox>
{
    // Dependency Property para o padrão da máscara
    public static readonly DependencyProperty MaskProperty =
        DependencyProperty.Register(
            "Mask",
            typeof(string),
            typeof(MaskBehavior),
            new PropertyMetadata(string.Empty));

    public string Mask
    {
        get => (string)GetValue(MaskProperty);
        set => SetValue(MaskProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewTextInput += OnPreviewTextInput;
        AssociatedObject.TextChanged += OnTextChanged;
        DataObject.AddPastingHandler(AssociatedObject, OnPaste);
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();
        AssociatedObject.PreviewTextInput -= OnPreviewTextInput;
        AssociatedObject.TextChanged -= OnTextChanged;
        DataObject.RemovePastingHandler(AssociatedObject, OnPaste);
    }


    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Bloqueia qualquer caractere que não seja dígito
        e.Handled = !IsNumeric(e.Text);
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            string pastedText = (string)e.DataObject.GetData(typeof(string));
            // IsNumeric is true for an empty string, so an empty paste is not cancelled.
            if (!IsNumeric(pastedText))
            {
                e.CancelCommand(); // Bloqueia o paste caso o texto colado não seja numérico
            }
        }
        else
        {
            e.CancelCommand();
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // With no Mask, the text is never reformatted, but typing and pasting are still limited to
        // digits.
        if (string.IsNullOrEmpty(Mask) || AssociatedObject == null)
            return;

        // Remove a máscara e aplica novamente sobre os dígitos
        string currentText = RemoveMask(AssociatedObject.Text);
        string maskedText = ApplyMask(currentText);

        // Atualiza o texto do TextBox com a máscara aplicada
        if (AssociatedObject.Text != maskedText)
        {
            // The caret is placed after the same number of digits it had before the mask was applied.
            int position = AssociatedObject.SelectionStart;
            int digitsBefore = RemoveMask(AssociatedObject.Text.Substring(0, position)).Length;
            // This assignment raises TextChanged again. The nested call sees matching text and
            // stops, so no guard flag is needed.
            AssociatedObject.Text = maskedText;
            position = 0;
            while (digitsBefore > 0 && position < maskedText.Length)
            {
                if (char.IsDigit(maskedText[position]))
                    digitsBefore--;
                position++;
            }
            // Ajusta a posição do cursor para não sumir durante o processo
            if (position <= maskedText.Length)
                AssociatedObject.SelectionStart = position;
        }
    }

    private string ApplyMask(string text)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Mask))
            return text;

        var maskedText = string.Empty;
        var index = 0;

        // Literals are written only while digits remain, so the output stops after the last digit
        // placed. With Mask "(##) ####", the input "1" gives "(1". Digits beyond the '#' slots are
        // dropped.
        foreach (var maskChar in Mask)
        {
            if (index >= text.Length)
                break;

            if (maskChar == '#')
            {
                // Coloca o próximo dígito no lugar do '#'
                maskedText += text[index];
                index++;
            }
            else
            {
                // Adiciona caracteres extras da máscara (hífen, parênteses, etc.)
                maskedText += maskChar;
            }
        }

        return maskedText;
    }

    private string RemoveMask(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var rawText = string.Empty;
        foreach (var c in text)
        {
            if (char.IsDigit(c))
                rawText += c;
        }

        return rawText;
    }

    private bool IsNumeric(string text)
    {
        foreach (var c in text)
        {
            if (!char.IsDigit(c))
                return false;
        }
        return true;
    }
}

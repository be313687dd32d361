/*
 * Pairs an integer value with display text in an immutable positional record.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using File = System.IO.File;

namespace SellaNor.Views
{
    /// <summary>
    /// Two instances are equal when both Value and Text match.
    /// </summary>
    public record VatTypeOption(int Value, string Text);
}

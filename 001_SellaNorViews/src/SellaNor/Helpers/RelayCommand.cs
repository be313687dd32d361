/*
 * Wraps a parameterless action as an ICommand that can always run and ignores its parameter.
 */
using System.Windows.Input;

namespace SellaNor.Helpers;

/// <summary>Şablondaki butonlar için bir Action'ı çalıştıran komut.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute) { _execute = execute; }

    /// <summary>
    /// The accessors are empty: because CanExecute never changes, no listener is ever notified.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}

/*
 * Declares the result, button set and icon choices a dialog can use.
 */
namespace SellaNor.Views
{
    public enum DialogResultType { Ok, Yes, No, Cancel }

    public enum DialogButtons { Ok, OkCancel, YesNo, YesNoCancel }

    public enum DialogIcon { Info, Warn, Error, Question, Success }
}

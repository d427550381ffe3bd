/*
 * Stand-in for the front's plugin SDK (Resto.Front.Api.UI): the dialogs a register may show.
 */
namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message, string yesButtonText, string noButtonText);
    }
}

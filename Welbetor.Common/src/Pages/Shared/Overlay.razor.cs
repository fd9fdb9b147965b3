/*
 * Runs one shared overlay that holds a loading throbber and a modal dialog. Public open methods
 * show advertisement, upgrade, confirm, alert and free-content dialogs. Each one fills the dialog
 * fields, asks the cascaded main layout to add a wrap CSS class, and re-renders. Closing adds a
 * fade class, waits 200 ms and clears the layout's classes. A confirm dialog keeps a callback that
 * runs only when "Do it." is clicked, while ThrobberAction runs its callback at once behind the
 * loading view. The fields hold one dialog at a time, so opening a dialog overwrites the one
 * before it.
 */
using Welbetor.Utils;
using Welbetor.ViewModels;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welbetor.Pages.Shared;

public class Overlay : ComponentBase
{
    /// <summary>
    /// The overlay's state is shown by adding and clearing wrap classes on this cascaded layout.
    /// </summary>
    [CascadingParameter]
    private MainLayout mainLayout { get; set; }

    [Inject]
    private IUserLicense userLicense { get; set; }

    [Inject]
    private NavigationManager navigationManager { get; set; }

    [Inject]
    private Projects Projects { get; set; }

    /// <summary>
    /// When this is not null, an iframe pointing at it is rendered under the message. Only the
    /// advertisement path sets it.
    /// </summary>
    private Uri DialogUri { get; set; }
    private string DialogMessage { get; set; } = "Test question?";
    /// <summary>
    /// Holds "", "confirm", "alert" or "content". It is appended to the dialog's class name, picks
    /// which body is rendered and decides what Escape does. CloseOverlay resets it to "".
    /// </summary>
    private string DialogType { get; set; } = "";
    private bool? Confirmed { get; set; } = false;
    /// <summary>
    /// ExecuteConfirmDialog and ThrobberAction share this field, so ThrobberAction replaces any
    /// confirm callback still waiting.
    /// </summary>
    private Func<Task> DialogFunction { get; set; }
    private string ThrobberMessage { get; set; } = "calculating";
    /// <summary>
    /// Set to "show" or "hide" and put in front of the Ok and "Do it." button classes, so only one
    /// of those two buttons is marked as shown. The Nevermind button gets no such prefix.
    /// </summary>
    private string okAlertButtonClass = string.Empty;
    private string okConfirmButtonClass = string.Empty;
    private string Title { get; set; } = string.Empty;
    private ElementReference okAlertButton;
    private ElementReference okConfirmButton;
    private ElementReference cancelConfirmButton;
    private ElementReference modalContainer;
    private RenderFragment? ContentBody { get; set; }
    private Func<Task>? ContentClosed { get; set; }
    /// <summary>
    /// Set by OpenContentModal so that focus is moved only after the render has captured
    /// modalContainer.
    /// </summary>
    private bool _shouldFocusModal;

    public void OpenAdvertisementDialog(
        Uri dialogUrl,
        string throbberMessage,
        Func<Task> func
    )
    {
        Title = string.Empty;
        okAlertButtonClass = "hide";
        okConfirmButtonClass = "show";
        DialogUri = dialogUrl;
        DialogMessage = string.Empty;
        DialogType = "confirm";
        ThrobberMessage = throbberMessage;
        DialogFunction = func;
        mainLayout.AddWrapClass("wrap__overlay__modal");
        StateHasChanged();
        // Moves focus to the confirm button. The returned task is not awaited, so this method
        // stays synchronous.
        okConfirmButton.FocusAsync();
    }

    public void OpenUpgradeDialog(string adPage)
    {
        // Builds the ad URL from adPage and the product key for this sales channel; for example,
        // adPage "pro" gives ".../inapp/pro/?product=" followed by that key.
        var salesChannel = userLicense.GetSalesChannel();
        var advertisementUri = new Uri(
            $"https://vendor.example/inapp/{adPage}/?product={FeaturePolicy.ProductKey(salesChannel)}"
        );
        // The channel is checked when the dialog opens. The callback captures the result, so a
        // later channel change does not affect a dialog that is already open.
        var proChannel = salesChannel == SalesChannel.Direct || salesChannel == SalesChannel.Packaged;
        OpenAdvertisementDialog(
            advertisementUri,
            proChannel ? "opening options" : "Buy License",
            async () =>
            {
                if (proChannel)
                {
                    navigationManager.NavigateTo("/options/?upgrade=true");
                }
                else
                {
                    // For other channels, a license from an app store buys the perpetual in-app
                    // item; any other origin opens the buy URL outside the app.
                    var origin = await userLicense.GetOrigin();
                    if (origin == UserLicenseOrigin.GooglePlay || origin == UserLicenseOrigin.AppleAppStore)
                    {
                        await userLicense.PurchaseInAppPerpetual();
                    }
                    else
                    {
                        await Openers.ExternalUrl(userLicense.GetBuyUri());
                    }
                }
            }
        );
    }

    public void OpenConfirmDialog(
        string dialogMessage,
        string throbberMessage,
        Func<Task> func
    )
    {
        Title = string.Empty;
        okAlertButtonClass = "hide";
        okConfirmButtonClass = "show";
        // Clearing the URI removes any iframe left from an earlier advertisement dialog.
        DialogUri = null;
        DialogMessage = dialogMessage;
        DialogType = "confirm";
        ThrobberMessage = throbberMessage;
        DialogFunction = func;
        mainLayout.AddWrapClass("wrap__overlay__modal");
        StateHasChanged();
        okConfirmButton.FocusAsync();
    }

    /// <summary>
    /// ThrobberMessage and DialogFunction are not touched here, so values from an earlier dialog
    /// stay in place.
    /// </summary>
    public void OpenAlertDialog(string dialogMessage)
    {
        Title = string.Empty;
        okAlertButtonClass = "show";
        okConfirmButtonClass = "hide";
        DialogUri = null;
        DialogMessage = dialogMessage;
        DialogType = "alert";
        mainLayout.AddWrapClass("wrap__overlay__modal");
        StateHasChanged();
        okAlertButton.FocusAsync();
    }

    /// <summary>
    /// Because DialogType becomes "content", the renderer draws the body instead of the message and
    /// button row. onClosed runs after CloseContentModal finishes its fade.
    /// </summary>
    public void OpenContentModal(string title, RenderFragment body, Func<Task>? onClosed = null)
    {
        Title = title;
        ContentBody = body;
        ContentClosed = onClosed;
        DialogType = "content";
        DialogUri = null;
        DialogMessage = string.Empty;
        okAlertButtonClass = "hide";
        okConfirmButtonClass = "hide";
        _shouldFocusModal = true;
        mainLayout.AddWrapClass("wrap__overlay__modal");
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs focus only once for each OpenContentModal call. The flag is cleared before the
        // await, so later renders skip this step.
        if (_shouldFocusModal == false)
        {
            return;
        }
        _shouldFocusModal = false;
        // Focusing the container lets its onkeydown handler receive Escape.
        await modalContainer.FocusAsync();
    }

    /// <summary>
    /// The callback is copied and cleared before it is invoked, so a second close started while it
    /// runs finds nothing to call.
    /// </summary>
    public async Task CloseContentModal()
    {
        await CloseOverlay();
        ContentBody = null;
        Title = string.Empty;
        var onClosed = ContentClosed;
        ContentClosed = null;
        if (onClosed is not null)
        {
            await onClosed();
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Only Escape is handled. Confirm and alert dialogs close without running DialogFunction,
        // and an empty DialogType ignores the key.
        if (e.Key != "Escape")
        {
            return;
        }
        if (DialogType == "content")
        {
            await CloseContentModal();
        }
        else if (DialogType == "confirm" || DialogType == "alert")
        {
            await CancelConfirmDialog();
        }
    }

    public async Task CancelConfirmDialog()
    {
        await CloseOverlay();
    }

    /// <summary>
    /// Adds the loading class and runs func right away. If func is null, the overlay closes at
    /// once. A ProjectCreateException turns into an alert showing its message, and the overlay
    /// stays open. Other exceptions propagate without CloseOverlay being reached.
    /// </summary>
    public async Task ThrobberAction(string message, Func<Task> func)
    {
        ThrobberMessage = message;
        DialogFunction = func;
        mainLayout.AddWrapClass("wrap__overlay__loading");
        if (DialogFunction != null)
            try
            {
                await DialogFunction();
            }
            catch (ProjectCreateException ex)
            {
                mainLayout.AddWrapClass("wrap__overlay__loading__fade");
                mainLayout.AddWrapClass("wrap__overlay__modal");
                OpenAlertDialog(ex.Message.ToString());
                return;
            }

        await CloseOverlay();
    }

    /// <summary>
    /// The 200 ms wait gives the fade class time to apply before every wrap class is cleared.
    /// </summary>
    private async Task CloseOverlay()
    {
        mainLayout.AddWrapClass("wrap__overlay__fade");
        await Task.Delay(200);
        mainLayout.ClearWrapClass();
        DialogType = "";
    }

    /// <summary>
    /// Adds loading and modal-fade classes, then runs the callback after 200 ms. Once it finishes,
    /// the method waits 200 ms after the fade class and CloseOverlay waits 200 ms more, so the
    /// delays add up to at least 600 ms.
    /// </summary>
    private async Task ExecuteConfirmDialog()
    {
        mainLayout.AddWrapClass("wrap__overlay__loading");
        mainLayout.AddWrapClass("wrap__overlay__modal__fade");
        await Task.Delay(200);
        if (DialogFunction != null)
            await DialogFunction();
        mainLayout.AddWrapClass("wrap__overlay__fade");
        await Task.Delay(200);
        await CloseOverlay();
    }

    /// <summary>
    /// Render tree written by hand. Each sequence number is a fixed constant that the diff uses to
    /// match positions, so keep existing numbers unique and unchanged when editing. The throbber
    /// and modal markup are both always emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "overlay");

        // loading throbber
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "overlay__loading");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "overlay__loading__throbber");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "overlay__loading__throbber__image");
        builder.OpenComponent<Logo>(8);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n            ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "overlay__loading__throbber__message");
        builder.OpenElement(12, "p");
        builder.AddContent(13, ThrobberMessage);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n    ");

        // modal
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "overlay__modal");
        // A tabindex of -1 lets the container take focus from code without being part of the tab
        // order.
        builder.AddAttribute(17, "tabindex", "-1");
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddElementReferenceCapture(19, reference => modalContainer = reference);

        builder.OpenElement(20, "div");
        // For example, "confirm" gives "overlay__modal__dialog__confirm", and an empty type leaves
        // "overlay__modal__dialog__".
        builder.AddAttribute(21, "class", "overlay__modal__dialog overlay__modal__dialog__" + DialogType);

        // Only OpenContentModal sets a non-empty Title, so only content modals get this header.
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "overlay__modal__dialog__header");
            builder.OpenElement(24, "h2");
            builder.AddAttribute(25, "class", "overlay__modal__dialog__header__title");
            builder.AddMarkupContent(26, "<span class=\"icon\">`</span>\n                        ");
            builder.OpenElement(27, "span");
            builder.AddContent(28, Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (DialogType == "content")
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "overlay__modal__dialog__message");
            // If ContentBody is null, nothing is rendered inside the message div.
            builder.AddContent(31, ContentBody);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "overlay__modal__dialog__message");
            builder.OpenElement(34, "p");
            builder.AddContent(35, DialogMessage);
            builder.CloseElement();
            if (DialogUri != null)
            {
                builder.OpenElement(36, "iframe");
                builder.AddAttribute(37, "scrolling", "no");
                builder.AddAttribute(38, "src", (object)DialogUri);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                ");

            builder.OpenElement(40, "dialog");
            // Blazor writes "open" only when this value is true, which is for confirm and alert
            // dialogs.
            builder.AddAttribute(41, "open", DialogType == "confirm" || DialogType == "alert");
            builder.AddAttribute(42, "class", "overlay__modal__dialog__buttons");

            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "tabindex", "1");
            builder.AddAttribute(45, "class", "overlay__modal__dialog__buttons__button overlay__modal__dialog__buttons__button__cancel");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirmDialog));
            builder.AddElementReferenceCapture(47, reference => cancelConfirmButton = reference);
            builder.AddContent(48, "Nevermind");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n                    ");

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "tabindex", "1");
            // okConfirmButtonClass comes first, so the show or hide state applies to this button.
            builder.AddAttribute(52, "class", okConfirmButtonClass + " overlay__modal__dialog__buttons__button overlay__modal__dialog__buttons__button__confirm");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteConfirmDialog));
            builder.AddElementReferenceCapture(54, reference => okConfirmButton = reference);
            builder.AddContent(55, "Do it.");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                    \n                    \n                    ");

            // The Ok button calls the same handler as Nevermind, so acknowledging an alert simply
            // closes the overlay.
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "tabindex", "1");
            builder.AddAttribute(59, "class", okAlertButtonClass + " overlay__modal__dialog__buttons__button overlay__modal__dialog__buttons__button__cancel");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirmDialog));
            builder.AddElementReferenceCapture(61, reference => okAlertButton = reference);
            builder.AddContent(62, "Ok");
            builder.CloseElement();

            builder.CloseElement();
        }

        // Closes the dialog, the modal container and the outer overlay div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

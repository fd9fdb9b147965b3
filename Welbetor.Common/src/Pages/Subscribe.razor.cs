/*
 * Page shown when use of the app requires a purchase. On initialization it sets the layout class,
 * loads the in-app subscription expiry and sends Pro or higher licenses back to the root page.
 * Rendering shows either an ended-subscription message with its date or a trial-expired message,
 * followed by buttons to subscribe, buy outright, manage subscriptions or close the app. The two
 * purchase handlers return to the root page only when the purchase call reports true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Welbetor.Pages.Shared;
using Welbetor.Utils;
using System;
using System.Threading.Tasks;

namespace Welbetor.Pages;

[Route("/subscribe/")]
public class Subscribe : ComponentBase
{
    [CascadingParameter]
    private MainLayout mainLayout { get; set; }

    [CascadingParameter]
    public GlobalError error { get; set; }

    [Inject]
    private IUserLicense userLicense { get; set; }

    [Inject]
    private NavigationManager navigationManager { get; set; }

    /// <summary>
    /// Null until OnInitializedAsync loads it, and it may stay null when there is no in-app
    /// subscription.
    /// </summary>
    DateTime? subExpires = null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content__main");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "content__main__wrap");
        builder.AddMarkupContent(4, "<div class=\"content__main__heading\"><div class=\"content__main__heading__title content__main__subscribe__heading__title\"><h1>Subscribe</h1></div></div>\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "content__main__subscribe");

        // A lifted comparison with null is false, so the trial message shows both before the
        // expiry loads and when there is none.
        if (subExpires < DateTime.Now)
        {
            builder.OpenElement(7, "p");
            builder.AddMarkupContent(8, "Your subscription has ended, expiring on ");
            // Formats as the full month name, the day without padding and a four-digit year.
            builder.AddContent(9, $"{subExpires:MMMM d, yyyy}");
            builder.AddMarkupContent(10, ".");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(11, "<p>Your trial period has expired.</p>");
        }

        builder.AddMarkupContent(12, "<p>To continue using WelbeTor Mobile, you will need to subscribe below.</p>\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "content__main__subscribe__buttons");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubscribeNow));
        builder.AddContent(17, "Subscribe Now ($");
        // The price settings are inserted between separate text pieces inside the button label.
        builder.AddContent(18, Settings.CurrentPlatformPriceAnnual);
        builder.AddContent(19, "/year)");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PurchaseNow));
        builder.AddContent(23, "Purchase Now ($");
        builder.AddContent(24, Settings.CurrentPlatformPricePerpetual);
        builder.AddContent(25, ")");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ManageSubscriptions));
        builder.AddContent(29, "Manage Subscriptions");
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseApp));
        builder.AddContent(33, "Close WelbeTor");
        builder.CloseElement();

        // Closes the buttons container before the extra list is added beside it.
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");

        builder.AddMarkupContent(35,
            "<div class=\"content__main__subscribe__extra\">" +
            "<p>What you get with your subscription:</p>" +
            "<ul>" +
            "<li>The most capable web crawler and site analysis tool on mobile</li>\n" +
            "<li>Full-text search of HTML/PDF/DOCX and comprehensive metadata search across everything else</li>\n" +
            "<li>Six core reports, built to purpose for common website problems – includes link checking, spell checking, HTML scraping, and more</li>\n" +
            "<li>XLSX/CSV exports available for search results and report data</li>" +
            "</ul>" +
            "</div>");

        // Closes, in order, the subscribe block, the wrap and the main content div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Null-conditional, so the page still initializes when no layout is cascaded.
        mainLayout?.SetMainClass("subscribe");

        // Yielding lets the first render happen before the license calls complete, so the page
        // first appears with subExpires still null.
        await Task.Yield();

        subExpires = await userLicense.GetInAppSubscriptionExpiry();

        // Runs after the expiry is loaded, so a Pro or higher user is redirected even though that
        // value was already fetched.
        if ((await userLicense.GetLevel()) >= UserLicenseLevel.Pro)
        {
            navigationManager.NavigateTo("/");
        }
    }

    private async Task SubscribeNow()
    {
        // A false result leaves the user on this page with no message.
        if (await userLicense.PurchaseInAppSubscription())
        {
            navigationManager.NavigateTo("/");
        }
    }

    private async Task PurchaseNow()
    {
        if (await userLicense.PurchaseInAppPerpetual())
        {
            navigationManager.NavigateTo("/");
        }
    }

    private async Task ManageSubscriptions()
    {
        // Only Android opens the store subscriptions page; on other platforms the button does
        // nothing.
        if (OperatingSystem.IsAndroid())
        {
            await Openers.ExternalUrl("https://play.google.com/store/account/subscriptions");
            return;
        }
    }

    private void CloseApp()
    {
        // Exits with code 0 only on Android or iOS; elsewhere the button has no effect.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS())
        {
            Environment.Exit(0);
            return;
        }
    }
}

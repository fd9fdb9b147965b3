/*
 * Builds the options page directly with RenderTreeBuilder. The main column holds a dark mode
 * switch, crawler notes, and export, import and compress actions for the database. The aside
 * column holds version, license and system details, a license validation form and a feedback form.
 * OnInitializedAsync refreshes the shared options, shortens the OS description and calls
 * UpdateLicenseText, which fills the license fields and flags that BuildRenderTree reads on every
 * render. Handlers change those fields and run longer work through
 * mainLayout.overlay.ThrobberAction. The page needs a cascaded MainLayout before initialization,
 * because initialization and every handler use it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Welbetor.ViewModels;
using Welbetor.Models;
using Welbetor.Utils;
using System.IO;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Welbetor.Pages
{

    /// <summary>
    /// The whole view comes from BuildRenderTree below, so any markup change means adding builder
    /// calls with new, fixed sequence numbers.
    /// </summary>
    [Route("/options/")]
    public class Options : ComponentBase
    {
        /// <summary>
        /// SendFeedback sets this before sending, and from then on the feedback form renders only
        /// feedbackForm.Response in place of its fields.
        /// </summary>
        private bool feedbackFormIsSubmitted = false;
        /// <summary>
        /// When true, the validation form's child content shows only licenceValidationForm.Response
        /// and returns before building any input fields.
        /// </summary>
        private bool validationFormIsSubmitted = false;
        /// <summary>
        /// UpdateLicenseText fills this. Its rank against Standard decides whether the license
        /// buttons appear, and its name is sent with feedback.
        /// </summary>
        private UserLicenseLevel licenseLevel;
        /// <summary>
        /// UpdateLicenseText fills this. A Local origin shows the Validate and Buy License buttons,
        /// and any other origin falls through to the Android subscription buttons.
        /// </summary>
        private UserLicenseOrigin licenseOrigin;
        /// <summary>
        /// ToggleValidation flips this from the Validate button, and a successful ValidateLicense
        /// clears it. It gates the whole validation EditForm.
        /// </summary>
        private bool validationFormIsVisible = false;

        /// <summary>
        /// Sequence numbers are literals tied to each call site so the diff can match frames across
        /// renders, even inside conditionals and loops. New calls need unused numbers, and every
        /// Open call needs its Close, or later content nests under the wrong parent.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // main column
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "content__main");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "content__main__wrap");
            builder.AddMarkupContent(4, "<h1>Options</h1>\r\n");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "content__main__options");

            // interface
            builder.AddMarkupContent(7, "<h2>Interface</h2>\r\n");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "content__main__options__setting");
            builder.OpenElement(10, "form");
            builder.AddAttribute(11, "class", "content__main__options__setting__form");
            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "class", "content__main__options__setting__switch");
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "checkbox");
            builder.AddAttribute(16, "id", "darkMode");
            // A null value makes the renderer omit the attribute, so the box is unchecked unless
            // DarkMode is true. A literal false string would still check it, because checked is an
            // HTML boolean attribute.
            builder.AddAttribute(17, "checked", options.DarkMode ? "checked" : null);
            // On each toggle this writes the new state into the shared options, waits for the
            // save, and only then calls UpdateTheme, so the layout reacts after the value is
            // persisted.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, async (ChangeEventArgs e) =>
            {
                // For a checkbox the event value arrives as a bool, and Convert.ToBoolean also
                // accepts a true or false string.
                options.DarkMode = Convert.ToBoolean(e.Value);
                await options.SaveConfiguration();
                UpdateTheme();
            }));
            // Closes the input. The slider span is then added inside the same label, so the styled
            // switch wraps the checkbox.
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n<span class=\"content__main__options__setting__switch__slider\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n");
            // This second label points at the checkbox through for=darkMode, so clicking the text
            // also toggles it.
            builder.AddMarkupContent(21, "<label for=\"darkMode\">\r\n Dark Mode\r\n</label>");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n");
            builder.AddMarkupContent(23, "<div class=\"content__main__options__setting__description\"><p>\r\n Enables dark mode. Default is off.\r\n</p></div>");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n");

            // crawler
            builder.AddMarkupContent(25, "<h2>Crawler</h2>\r\n");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "content__main__options__setting");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "content__main__options__setting__description");
            builder.AddMarkupContent(30, "<p>\r\n Crawler settings are on a per-project basis to allow greater flexibility.\r\n You can find the settings on the crawler screen (look for the cog icon).\r\n</p>");
            // The API link paragraph is only built on desktop platforms. Elsewhere the description
            // holds just the first paragraph.
            if (platform.GetPlatformGroup() == PlatformGroup.Desktop)
            {
                builder.OpenElement(31, "p");
                builder.AddMarkupContent(32, "\r\n Crawler data is available via a JavaScript API (application programming interface).\r\n More information is available at the ");
                builder.OpenElement(33, "a");
                builder.AddAttribute(34, "class", "ulink");
                builder.AddAttribute(35, "href", "/api/");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToApi));
                // Stops the browser following href, so the click reaches the app only through
                // NavigateToApi's client-side navigation.
                builder.AddEventPreventDefaultAttribute(37, "onclick", true);
                builder.AddContent(38, "Crawler Data API");
                builder.CloseElement();
                builder.AddMarkupContent(39, " interface.\r\n");
                builder.CloseElement();
            }
            // Closes the description div, then the setting div. The conditional paragraph closes
            // itself inside its block, so the balance holds on every platform.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n");

            // database management
            builder.AddMarkupContent(41, "<h2>Database Management</h2>\r\n");

            // export
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "content__main__options__database");
            builder.OpenElement(44, "form");
            builder.AddAttribute(45, "class", "content__main__options__database__form");
            // A literal inline handler that returns false keeps the browser from submitting the
            // form natively. The controls inside do their work through Blazor click handlers.
            builder.AddAttribute(46, "onsubmit", "return false;");
            builder.OpenElement(47, "a");
            builder.AddAttribute(48, "id", "databaseExport");
            builder.AddAttribute(49, "class", "content__main__options__buttons__button");
            builder.AddAttribute(50, "href", "/api/export/db/");
            builder.AddAttribute(51, "download", "download");
            // The click also runs DatabaseExport, which copies the database file and passes the
            // copy to the platform save dialogue.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DatabaseExport));
            builder.AddMarkupContent(53, "\r\n Export\r\n");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n");
            builder.AddMarkupContent(55, "<span>Export Database</span>");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n");
            builder.AddMarkupContent(57, "<div class=\"content__main__options__database__description\"><p>\r\n Exports the existing database to a sqlite3 binary to the user's downloads directory.  \r\n The exported file can be loaded back into WelbeTor later, or shared.\r\n</p></div>");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n");

            // import
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "content__main__options__database");
            builder.OpenElement(61, "form");
            builder.AddAttribute(62, "class", "content__main__options__database__form");
            builder.AddAttribute(63, "onsubmit", "return false;");
            // InputFile passes unmatched parameters such as id, class and accept through to its
            // input element, which the Import label below targets by id.
            builder.OpenComponent<InputFile>(64);
            // DatabaseLoad receives the chosen file as soon as one is picked, with no separate
            // confirm step before the destructive import.
            builder.AddComponentParameter(65, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, DatabaseLoad));
            builder.AddComponentParameter(66, "id", "databaseLoadFile");
            builder.AddComponentParameter(67, "class", "reader");
            builder.AddComponentParameter(68, "accept", ".db");
            builder.CloseComponent();
            builder.AddMarkupContent(69, "\r\n");
            // The visible Import button is a label bound to the file input, so clicking it opens
            // the file picker.
            builder.AddMarkupContent(70, "<label for=\"databaseLoadFile\"><div class=\"content__main__options__buttons__button\">Import</div></label>\r\n");
            builder.AddMarkupContent(71, "<span>Load Database</span>");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n");
            builder.AddMarkupContent(73, "<div class=\"content__main__options__database__description\"><p>\r\n Overwrites the current database with the loaded database. This operation is destructive. \r\n Consider exporting the existing database prior to overwrite if you'll need it later.\r\n</p></div>");
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n");

            // compress
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "content__main__options__database");
            builder.OpenElement(77, "form");
            builder.AddAttribute(78, "class", "content__main__options__database__form");
            builder.AddAttribute(79, "onsubmit", "return false;");
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "id", "databaseCompress");
            builder.AddAttribute(82, "class", "content__main__options__buttons__button");
            // DatabaseVacuum runs the VACUUM work inside the overlay action.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DatabaseVacuum));
            builder.AddMarkupContent(84, "\r\n Compress\r\n");
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n");
            builder.AddMarkupContent(86, "<span>Compress Database</span>");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n");
            builder.AddMarkupContent(88, "<div class=\"content__main__options__database__description\"><p>\r\n Issues a SQL VACUUM command in order to remove unused database from disk. This is a \r\n database-blocking operation, and will render WelbeTor unresponsive for a time. \r\n</p></div>");
            builder.CloseElement();

            // Closes the options container, the wrap and the main column, in the reverse of the
            // order they were opened at the top.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n");
            builder.AddMarkupContent(90, "<div class=\"content__handle\" id=\"handle\" aria-label=\"column resize handle\"><div class=\"content__handle__grip\"></div></div>\r\n");

            // aside column
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "content__aside");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "content__aside__wrap");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "content__aside__options");
            builder.AddMarkupContent(97, "<h2>Application Details</h2>\r\n");

            // version
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "content__aside__details");
            builder.AddMarkupContent(100, "<span class=\"content__aside__details__label\">Version:</span>\r\n");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "content__aside__details__value");
            builder.OpenElement(103, "span");
            builder.OpenElement(104, "span");
            builder.AddContent(105, "WelbeTor ");
            // Result waits for GetEdition to finish during rendering, so the edition text is
            // present in this render pass.
            builder.AddContent(106, userLicense.GetEdition().Result);
            builder.AddContent(107, " ");
            // Produces v followed by Settings.ApplicationVersion, for example v1.2.3 for a version
            // string of 1.2.3.
            builder.AddContent(108, string.Format("v{0}", versionInfo));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n");

            // license
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "content__aside__details");
            builder.AddMarkupContent(112, "<span class=\"content__aside__details__label\">License:</span>\r\n");
            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "content__aside__details__value");
            builder.OpenElement(115, "span");
            builder.OpenElement(116, "span");
            // licenseText and licenseTextExtra stay empty until UpdateLicenseText has run, so the
            // first render can show a blank license line.
            builder.AddContent(117, licenseText);
            builder.AddContent(118, " ");
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "content__aside__details__extra");
            builder.AddContent(121, licenseTextExtra);
            builder.CloseElement();
            // licenseButtonsAreVisible starts true and is recomputed by UpdateLicenseText.
            // ValidateLicense clears it on success.
            if (licenseButtonsAreVisible)
            {
                builder.OpenElement(122, "span");
                builder.AddAttribute(123, "class", "content__aside__details__buttons");
                // The Android branch is reached only for non-Local origins, so a Local license on
                // Android still gets Validate and Buy License.
                if (licenseOrigin == UserLicenseOrigin.Local)
                {
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "title", "Validate License");
                    builder.AddAttribute(126, "class", "content__aside__details__buttons__button");
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleValidation));
                    builder.AddContent(128, "Validate");
                    builder.CloseElement();
                    builder.AddMarkupContent(129, "\r\n");
                    builder.OpenElement(130, "button");
                    builder.AddAttribute(131, "title", "Buy License");
                    builder.AddAttribute(132, "class", "content__aside__details__buttons__button");
                    // Opens buyUri, which UpdateLicenseText reads from the license service. Before
                    // that it is an empty string.
                    builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                    {
                        await Openers.ExternalUrl(buyUri);
                    }));
                    builder.AddContent(134, "Buy License");
                    builder.CloseElement();
                }
                else if (OperatingSystem.IsAndroid())
                {
                    // Task.Run followed by Result waits for the expiry during rendering. A null
                    // expiry counts as not subscribed.
                    DateTime? subscriptionExpiry = Task.Run(userLicense.GetInAppSubscriptionExpiry).Result;
                    // For example, a null expiry or one a day in the past shows Subscribe followed
                    // by a spacer span. A future expiry shows only Manage Subs.
                    if (!subscriptionExpiry.HasValue || subscriptionExpiry.Value < DateTime.UtcNow)
                    {
                        builder.OpenElement(135, "button");
                        builder.AddAttribute(136, "title", "Subscribe Now");
                        builder.AddAttribute(137, "class", "content__aside__details__buttons__button");
                        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubscribeNow));
                        builder.AddMarkupContent(139, "\r\n Subscribe\r\n");
                        builder.CloseElement();
                        builder.AddMarkupContent(140, "<span>&nbsp;&nbsp;</span>");
                    }
                    builder.OpenElement(141, "button");
                    builder.AddAttribute(142, "title", "Manage Subscriptions");
                    builder.AddAttribute(143, "class", "content__aside__details__buttons__button");
                    builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                    {
                        // Opens the store's subscription management page through
                        // Openers.ExternalUrl.
                        await Openers.ExternalUrl("https://play.google.com/store/account/subscriptions");
                    }));
                    builder.AddContent(145, "Manage Subs");
                    builder.CloseElement();
                }
                // Closes the buttons span opened for either branch.
                builder.CloseElement();
            }
            // Closes the inner span, both value spans and the license details div, matching the
            // four opens of this block.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // license validation form
            if (validationFormIsVisible)
            {
                // Rendered only while validationFormIsVisible is true. OnValidSubmit calls
                // ValidateLicense only after the DataAnnotationsValidator inside finds no errors
                // on the model.
                builder.OpenComponent<EditForm>(146);
                builder.AddComponentParameter(147, "class", "content__aside__options__form");
                builder.AddComponentParameter(148, "Model", licenceValidationForm);
                builder.AddComponentParameter(149, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, ValidateLicense));
                // ChildContent is rebuilt whenever the form renders, so the submitted check below
                // is evaluated fresh every time.
                builder.AddAttribute(150, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
                {
                    if (validationFormIsSubmitted)
                    {
                        formBuilder.OpenElement(189, "p");
                        formBuilder.AddContent(190, licenceValidationForm.Response);
                        formBuilder.CloseElement();
                        return;
                    }

                    formBuilder.AddMarkupContent(151, "<p>You'll need the email and validation key generated from your WelbeTor purchase to continue. Microsoft Store users need\r\n not use this form&ndash;licensing is handled by the store app.\r\n</p>\r\n");
                    formBuilder.OpenComponent<DataAnnotationsValidator>(152);
                    formBuilder.CloseComponent();
                    formBuilder.AddMarkupContent(153, "\r\n");

                    formBuilder.OpenElement(154, "div");
                    formBuilder.AddAttribute(155, "class", "content__aside__options__form__input");
                    formBuilder.OpenElement(156, "input");
                    formBuilder.AddAttribute(157, "type", "email");
                    formBuilder.AddAttribute(158, "name", "email");
                    formBuilder.AddAttribute(159, "placeholder", "email@example.com");
                    formBuilder.AddAttribute(160, "value", licenceValidationForm.Email);
                    // CreateBinder writes the edited text back into the model on change.
                    // SetUpdatesAttributeName marks value as the attribute this event updates, so
                    // the renderer keeps the input and the model in step.
                    formBuilder.AddAttribute(161, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => licenceValidationForm.Email = value, licenceValidationForm.Email));
                    formBuilder.SetUpdatesAttributeName("value");
                    formBuilder.CloseElement();
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(162, "\r\n");

                    formBuilder.OpenElement(163, "div");
                    formBuilder.AddAttribute(164, "class", "field__errors");
                    formBuilder.OpenComponent<ValidationMessage<string>>(165);
                    // The For expression names the model property whose validation messages appear
                    // in this slot.
                    formBuilder.AddComponentParameter(166, "For", (Expression<Func<string>>)(() => licenceValidationForm.Email));
                    formBuilder.CloseComponent();
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(167, "\r\n");

                    formBuilder.OpenElement(168, "div");
                    formBuilder.AddAttribute(169, "class", "content__aside__options__form__input");
                    formBuilder.OpenElement(170, "textarea");
                    formBuilder.AddAttribute(171, "name", "message");
                    formBuilder.AddAttribute(172, "placeholder", "validation message (e.g. 2.x/9b2e1dc7598f13122e5...)");
                    formBuilder.AddAttribute(173, "spellcheck", "false");
                    formBuilder.AddAttribute(174, "value", licenceValidationForm.Message);
                    formBuilder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => licenceValidationForm.Message = value, licenceValidationForm.Message));
                    formBuilder.SetUpdatesAttributeName("value");
                    formBuilder.CloseElement();
                    formBuilder.CloseElement();
                    formBuilder.AddMarkupContent(176, "\r\n");

                    formBuilder.OpenElement(177, "div");
                    formBuilder.AddAttribute(178, "class", "field__errors");
                    formBuilder.OpenComponent<ValidationMessage<string>>(179);
                    formBuilder.AddComponentParameter(180, "For", (Expression<Func<string>>)(() => licenceValidationForm.Message));
                    formBuilder.CloseComponent();
                    formBuilder.CloseElement();

                    // A non-empty Response left by an earlier submit is shown as an error line
                    // above the submit button. An empty string hides it.
                    if (licenceValidationForm.Response != string.Empty)
                    {
                        formBuilder.OpenElement(181, "div");
                        formBuilder.AddAttribute(182, "class", "content__aside__options__form__input ");
                        formBuilder.OpenElement(183, "span");
                        formBuilder.AddAttribute(184, "class", "field__errors");
                        formBuilder.OpenElement(185, "span");
                        formBuilder.AddAttribute(186, "class", "validation-message");
                        formBuilder.AddContent(187, licenceValidationForm.Response);
                        formBuilder.CloseElement();
                        formBuilder.CloseElement();
                        formBuilder.CloseElement();
                    }

                    // The submit button triggers EditForm validation, and only a valid model
                    // reaches ValidateLicense.
                    formBuilder.AddMarkupContent(188, "<div class=\"content__aside__options__form__buttons\"><button class=\"content__aside__options__form__buttons__button\" type=\"submit\">Validate License</button></div>");
                }));
                builder.CloseComponent();
            }

            // system
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "content__aside__details");
            builder.AddMarkupContent(193, "<span class=\"content__aside__details__label\">System:</span>\r\n");
            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "class", "content__aside__details__value");
            builder.OpenElement(196, "span");
            builder.OpenElement(197, "span");
            // OnInitializedAsync rewrites systemInfo before its first await, so even the first
            // render shows the shortened text.
            builder.AddContent(198, systemInfo);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n");

            // feedback form
            builder.AddMarkupContent(200, "<h2>Contact WelbeTor</h2>\r\n");
            builder.OpenComponent<EditForm>(201);
            builder.AddComponentParameter(202, "class", "content__aside__options__form");
            // Binds the injected feedbackForm. Its Types feed the select options, and Submit sends
            // its contents.
            builder.AddComponentParameter(203, "Model", feedbackForm);
            builder.AddComponentParameter(204, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SendFeedback));
            builder.AddAttribute(205, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
            {
                // Once SendFeedback has set the flag, only the Response paragraph renders and the
                // input fields are dropped.
                if (feedbackFormIsSubmitted)
                {
                    formBuilder.OpenElement(245, "p");
                    formBuilder.AddContent(246, feedbackForm.Response);
                    formBuilder.CloseElement();
                    return;
                }

                formBuilder.OpenComponent<DataAnnotationsValidator>(206);
                formBuilder.CloseComponent();
                formBuilder.AddMarkupContent(207, "\r\n");

                formBuilder.OpenElement(208, "div");
                formBuilder.AddAttribute(209, "class", "content__aside__options__form__input");
                formBuilder.OpenElement(210, "select");
                formBuilder.AddAttribute(211, "name", "type");
                formBuilder.AddAttribute(212, "value", feedbackForm.Type);
                formBuilder.AddAttribute(213, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => feedbackForm.Type = value, feedbackForm.Type));
                formBuilder.SetUpdatesAttributeName("value");
                // Adds one option per entry in Types, in list order. The select's value attribute
                // preselects the current Type.
                foreach (string feedbackType in feedbackForm.Types)
                {
                    // The same sequence numbers repeat on each pass, and with no key the diff
                    // matches options by their position in the loop.
                    formBuilder.OpenElement(214, "option");
                    formBuilder.AddAttribute(215, "value", feedbackType);
                    formBuilder.AddContent(216, feedbackType);
                    formBuilder.CloseElement();
                }
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(217, "\r\n");

                formBuilder.OpenElement(218, "div");
                formBuilder.AddAttribute(219, "class", "content__aside__options__form__input");
                formBuilder.OpenElement(220, "input");
                formBuilder.AddAttribute(221, "type", "email");
                formBuilder.AddAttribute(222, "name", "email");
                formBuilder.AddAttribute(223, "placeholder", "email@example.com");
                formBuilder.AddAttribute(224, "value", feedbackForm.Email);
                formBuilder.AddAttribute(225, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => feedbackForm.Email = value, feedbackForm.Email));
                formBuilder.SetUpdatesAttributeName("value");
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(226, "\r\n");

                formBuilder.OpenElement(227, "div");
                formBuilder.AddAttribute(228, "class", "field__errors");
                formBuilder.OpenComponent<ValidationMessage<string>>(229);
                formBuilder.AddComponentParameter(230, "For", (Expression<Func<string>>)(() => feedbackForm.Email));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(231, "\r\n");

                formBuilder.OpenElement(232, "div");
                formBuilder.AddAttribute(233, "class", "content__aside__options__form__input");
                formBuilder.OpenElement(234, "textarea");
                formBuilder.AddAttribute(235, "name", "message");
                formBuilder.AddAttribute(236, "value", feedbackForm.Message);
                formBuilder.AddAttribute(237, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => feedbackForm.Message = value, feedbackForm.Message));
                formBuilder.SetUpdatesAttributeName("value");
                formBuilder.CloseElement();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(238, "\r\n");

                formBuilder.OpenElement(239, "div");
                formBuilder.AddAttribute(240, "class", "field__errors");
                formBuilder.OpenComponent<ValidationMessage<string>>(241);
                formBuilder.AddComponentParameter(242, "For", (Expression<Func<string>>)(() => feedbackForm.Message));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();
                formBuilder.AddMarkupContent(243, "\r\n");
                formBuilder.AddMarkupContent(244, "<div class=\"content__aside__options__form__buttons\"><button class=\"content__aside__options__form__buttons__button\" type=\"submit\">Send Message</button></div>");
            }));
            builder.CloseComponent();

            // Closes the aside options container, its wrap and the aside column.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
      
        [CascadingParameter]
        public Shared.GlobalError error { get; set; }

        /// <summary>
        /// Supplied by the enclosing MainLayout. OnInitializedAsync and every handler dereference
        /// it, so the page must render inside that layout.
        /// </summary>
        [CascadingParameter] private Shared.MainLayout mainLayout { get; set; }

        /// <summary>
        /// The await on UpdateLicenseText lets a first render happen with empty license fields.
        /// ComponentBase renders again when the task completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Refreshes the shared options instance that the dark mode switch reads.
            options.Refresh();
            mainLayout.SetMainClass("options");
            // For example, Microsoft Windows 10.0.19045 becomes Windows 10.0.19045. Other
            // descriptions pass through unchanged.
            systemInfo = systemInfo.Replace("Microsoft Windows", "Windows");

            // The first pattern finds android followed by one or more digits anywhere, ignoring
            // case. The second only checks whether the text starts with linux.
            string pattern = @"android\d+";
            Match match = Regex.Match(systemInfo, pattern, RegexOptions.IgnoreCase);
            string pattern2 = @"^linux";
            Match match2 = Regex.Match(systemInfo, pattern2, RegexOptions.IgnoreCase);

            // eg. LinuxAndroid absa86gggegf12i22.3.3e2mubntu8.2jsp223sarm64
            if (systemInfo != string.Empty && match.Success) // android
            {
                // For example, a description containing android13 yields the match android13,
                // which becomes Android 13. The android test runs first, so a Linux-prefixed
                // string with an Android version keeps its number.
                string extractedData = match.Value.Replace("android", "");
                systemInfo = string.Format("Android {0}", extractedData);
            }
            else if (systemInfo != string.Empty && match2.Success) {
                // A Linux-prefixed description with no android version is shown generically as
                // Linux/Android.
                systemInfo = "Linux/Android";
            }

            await UpdateLicenseText();
        }

        /// <summary>
        /// Recomputes the license display fields from the license service at initialization and
        /// after SubscribeNow. licenseTextExtra keeps its previous value when no branch below
        /// assigns it.
        /// </summary>
        private async Task UpdateLicenseText()
        {
            buyUri = userLicense.GetBuyUri();
            licenseLevel = await userLicense.GetLevel();
            licenseOrigin = await userLicense.GetOrigin();
            // Formats the enum name, for example Trial or Standard.
            licenseText = string.Format("{0}", licenseLevel);
            // && binds tighter than ||, so this reads: Android, or below Standard and not from the
            // Microsoft Store. For example, a local Trial license on desktop shows buttons, and a
            // Standard one does not unless on Android.
            licenseButtonsAreVisible = OperatingSystem.IsAndroid() || licenseLevel < UserLicenseLevel.Standard && !(LocalLicense.Origin == UserLicenseOrigin.MicrosoftStore);

            if (licenseLevel == UserLicenseLevel.Personal)
            {
                // Personal becomes Personal Edition.
                licenseText += " Edition";
            }

            if (licenseLevel == UserLicenseLevel.Trial)
            {
                // For example, 1 day left gives (1 day remain), and 5 gives (5 days remain).
                licenseTextExtra = string.Format("({0} day{1} remain)", LocalLicense.TrialDaysLeft, LocalLicense.TrialDaysLeft == 1 ? "" : "s");
            }
            else if (licenseLevel == UserLicenseLevel.Standard)
            {
                // A stored email takes precedence over both the store origin check and the Android
                // subscription check.
                if (LocalLicense.Email != string.Empty)
                {
                    licenseTextExtra = string.Format("({0})", LocalLicense.Email);
                }
                else if (LocalLicense.Origin == UserLicenseOrigin.MicrosoftStore)
                {
                    licenseTextExtra = "(Microsoft Store)";
                }
                else if (OperatingSystem.IsAndroid())
                {
                    DateTime dtNow = DateTime.UtcNow;
                    // A null expiry becomes DateTime.MinValue, which is never after now, so the
                    // text stays as the plain level name.
                    DateTime dtExpiry = await userLicense.GetInAppSubscriptionExpiry() ?? DateTime.MinValue;

                    if (dtExpiry > dtNow) // subscribed, sub is active
                    {
                        // The comparison uses UTC, and conversion to local time happens only for
                        // display, formatted as year-month-day.
                        DateTime dtLocalExpiry = dtExpiry.ToLocalTime();
                        licenseText = "Subscribed";
                        licenseTextExtra = string.Format("(Exp. {0:yyyy-MM-dd})", dtLocalExpiry);
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides the validation form. The component re-renders after this click callback,
        /// so no StateHasChanged is needed.
        /// </summary>
        private void ToggleValidation()
        {
            validationFormIsVisible = !validationFormIsVisible;
        }

        // to facilitate CSS theme refresh via MainLayout; 
        // happens after options save
        private void UpdateTheme()
        {
            mainLayout.SetMainClass("options");
        }

        /// <summary>
        /// Setting the flag before the first await means the render that follows the submit
        /// callback already replaces the fields with the response.
        /// </summary>
        private async void SendFeedback()
        {
            feedbackFormIsSubmitted = true;

            await mainLayout.overlay.ThrobberAction(
                "sending email",
                async () =>
                {
                    // Sends the feedback together with the version, the license level name and the
                    // shortened system description.
                    await feedbackForm.Submit(versionInfo, licenseLevel.ToString(),
                        systemInfo);
                }
            );
        }

        /// <summary>
        /// As an async void method this returns to the caller at its first await, so the automatic
        /// re-render happens before validation ends. StateHasChanged below shows the outcome.
        /// </summary>
        private async void ValidateLicense()
        {
            await mainLayout.overlay.ThrobberAction(
                "validating",
                async () =>
                {
                    if (await licenceValidationForm.Submit())
                    {
                        validationFormIsVisible = false;
                        licenseButtonsAreVisible = false;
                        // The level is read from LocalLicense after Submit, while the extra text
                        // uses the email typed into the form.
                        licenseText = LocalLicense.Level.ToString();
                        licenseTextExtra = string.Format("({0})", licenceValidationForm.Email);
                        StateHasChanged();
                    }
                }
            );
        }

        /// <summary>
        /// Calls projectsView.Vacuum after a one-second pause, both inside the overlay action
        /// labelled compressing database.
        /// </summary>
        private async Task DatabaseVacuum()
        {
            await mainLayout.overlay.ThrobberAction(
                "compressing database",
                async () =>
                {
                    // allow user time to see what's going on
                    await Task.Delay(1000);
                    await projectsView.Vacuum();
                }
            );
        }

        private async Task DatabaseExport()
        {
            await mainLayout.overlay.ThrobberAction(
                "exporting database",
                async () =>
                {
                    // Throws when no IFileSaveDialogue service is registered or when
                    // ServiceHelper.Default is null, which ends the export before any file is
                    // touched.
                    IFileSaveDialogue fileSaveDialogue = ServiceHelper.Default?.GetService<IFileSaveDialogue>()
                        ?? throw new Exception("File save dialogue, missing service");
                    string dbFile = Database.DatabaseFile;
                    // A fixed file name in the temp folder is reused by every export.
                    string tempFile = Path.Combine(Path.GetTempPath(), "welbetor.db");

                    // Copying first gives the save dialogue a separate file instead of the live
                    // database. Overwrite true replaces any copy left from an earlier export.
                    File.Copy(dbFile, tempFile, true);

                    await fileSaveDialogue.Save(tempFile);
                    // Deletes the temp copy after saving. If Save throws, this line is skipped and
                    // the copy stays until the next export overwrites it.
                    File.Delete(tempFile);
                }
            );
        }

        private async Task DatabaseLoad(Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs eva)
        {
            await mainLayout.overlay.ThrobberAction("loading database",
               async () =>
               {
                   // Replaces the current database with the chosen file.
                   await Database.Instance.ImportDatabase(eva.File);
                   // Clears cached project data so views reload from the imported database instead
                   // of showing the replaced one.
                   projectsView.ClearCache();
               }
            );
        }

        private void NavigateToApi()
        {
            string apiPage = "/api/";
            // forceLoad false keeps navigation inside the running app, and replace false adds a
            // history entry so Back returns to this page.
            navigationManager.NavigateTo(apiPage, forceLoad: false, replace: false);
        }

        private async Task SubscribeNow()
        {
            // Waits for the in-app purchase flow. The result only decides the redirect below.
            bool purchaseSuccess = await userLicense.PurchaseInAppSubscription();
            
            // The license text is refreshed whether or not the purchase succeeded, so a failed or
            // cancelled flow still shows the current state.
            await UpdateLicenseText();

            if (purchaseSuccess)
            {
                // A successful purchase sends the user to the root page.
                navigationManager.NavigateTo("/", forceLoad: false, replace: false);
            }
        }

        // license
        [Inject] IUserLicense userLicense { get; set; }

        // platforms
        [Inject] IPlatform platform { get; set; }

        // license
        [Inject] LicenseValidationForm licenceValidationForm { get; set; }

        /// <summary>
        /// Feedback model. Its Response replaces the form's fields once it has been submitted.
        /// </summary>
        [Inject] FeedbackForm feedbackForm { get; set; }

        // projects
        [Inject] Projects projectsView { get; set; }

        [Inject] NavigationManager navigationManager { get; set; }
      
        /// <summary>
        /// Shared singleton that the dark mode switch reads and saves through.
        /// </summary>
        ViewModels.Options options = ViewModels.Options.Instance;
        string versionInfo = Settings.ApplicationVersion;
        string licenseText = string.Empty;
        string licenseTextExtra = string.Empty;
        /// <summary>
        /// Raw OS description. OnInitializedAsync shortens it before it is displayed or sent with
        /// feedback.
        /// </summary>
        string systemInfo = System.Runtime.InteropServices.RuntimeInformation.OSDescription; // e.g. Microsoft Windows 10.0.19045
        /// <summary>
        /// Starts true, so the buttons block renders before UpdateLicenseText first computes the
        /// real value.
        /// </summary>
        bool licenseButtonsAreVisible = true;
        /// <summary>
        /// Empty until UpdateLicenseText fetches it from the license service.
        /// </summary>
        string buyUri = string.Empty;
    }
}

/*
 * A DotNetNuke module settings control that lets an administrator pick an output cache provider
 * with its vary-by, header and cookie rules, pick a view state cache provider with its options,
 * and upload a license file. On the first request LoadSettings fills every control from portal
 * settings. The selection-change handlers then decide which rows are visible, and the two update
 * buttons write the control values back as portal settings. Both loaders end by calling their
 * visibility method, CacheProviderSelectedIndexChanged or
 * ViewStateCacheProviderSelectedIndexChanged, so the form matches the loaded values. A session
 * flag carries a confirmation message across the redirect that follows a view state save, and the
 * license path parses the upload, activates it when needed and redisplays the stored license.
 */
#region Using Statements

using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using DotNetNuke.Security;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.OutputCache;
using DotNetNuke.UI.Skins;
using Skins = DotNetNuke.UI.Skins;
using StringDictionary = System.Collections.Generic.Dictionary<string, string>;
using System.Xml.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;

#endregion

namespace Zalnonor.Dnn.CachingProvider.OutputCache
{
    /// <summary>
    /// OutputCache Settings Module
    /// </summary>
    public class Settings : PortalModuleBase, IActionable
    {
        #region Controls

        /// <summary>
        /// Fields bound to the markup controls with matching IDs. Each row* field wraps one setting
        /// with its label, so setting its Visible flag hides or shows the whole setting.
        /// </summary>
        protected HtmlGenericControl lnkOutputCacheSettings;
        protected HtmlGenericControl lnkViewStateCacheSettings;
        protected HtmlGenericControl lnkLicenseInfo;
        protected UserControl lblCacheProvider;
        protected DropDownList comboCacheProvider;
        protected HtmlGenericControl rowCacheStatus;
        protected UserControl lblCacheStatus;
        protected Label lblCachedItemCount;
        protected LinkButton btnClearPortalCache;
        protected HtmlGenericControl rowCacheDuration;
        protected UserControl lblCacheDuration;
        protected TextBox txtCacheDuration;
        protected CompareValidator ctlCacheTimeValidator;
        protected Label lblCacheDurationInfo;
        protected HtmlGenericControl rowCacheIncludeExclude;
        protected UserControl lblCacheIncludeExclude;
        protected RadioButtonList rblCacheIncludeExclude;
        protected HtmlGenericControl rowIncludeVaryBy;
        protected UserControl lblIncludeVaryBy;
        protected TextBox txtIncludeVaryBy;
        protected HtmlGenericControl rowExcludeVaryBy;
        protected UserControl lblExcludeVaryBy;
        protected TextBox txtExcludeVaryBy;
        protected HtmlGenericControl rowMaxVaryByCount;
        protected UserControl lblMaxVaryByCount;
        protected TextBox txtMaxVaryByCount;
        protected CompareValidator ctlMaxVaryByCountValidator;
        protected Label lblOutputCacheHeaderNote;
        protected HtmlGenericControl rowOutputCacheHeaderIncludeExclude;
        protected UserControl lblOutputCacheHeaderIncludeExclude;
        protected RadioButtonList rblOutputCacheHeaderIncludeExclude;
        protected HtmlGenericControl rowOutputCacheHeaderInclude;
        protected UserControl lblOutputCacheHeaderInclude;
        protected TextBox txtOutputCacheHeaderInclude;
        protected HtmlGenericControl rowOutputCacheHeaderExclude;
        protected UserControl lblOutputCacheHeaderExclude;
        protected TextBox txtOutputCacheHeaderExclude;
        protected Label lblOutputCacheCookieNote;
        protected HtmlGenericControl rowOutputCacheCookieIncludeExclude;
        protected UserControl lblOutputCacheCookieIncludeExclude;
        protected RadioButtonList rblOutputCacheCookieIncludeExclude;
        protected HtmlGenericControl rowOutputCacheCookieInclude;
        protected UserControl lblOutputCacheCookieInclude;
        protected TextBox txtOutputCacheCookieInclude;
        protected HtmlGenericControl rowOutputCacheCookieExclude;
        protected UserControl lblOutputCacheCookieExclude;
        protected TextBox txtOutputCacheCookieExclude;
        protected Button cmdUpdate;
        protected UserControl lblViewStateCacheProvider;
        protected DropDownList comboViewStateCacheProvider;
        protected HtmlGenericControl rowViewStateEnableAnonymous;
        protected UserControl lblViewStateEnableAnonymous;
        protected CheckBox chkViewStateEnableAnonymous;
        protected HtmlGenericControl rowViewStateEnableAuth;
        protected UserControl lblViewStateEnableAuth;
        protected CheckBox chkViewStateEnableAuth;
        protected HtmlGenericControl rowViewStateEnablePortalAdmin;
        protected UserControl lblViewStateEnablePortalAdmin;
        protected CheckBox chkViewStateEnablePortalAdmin;
        protected HtmlGenericControl rowViewStateEnableHost;
        protected UserControl lblViewStateEnableHost;
        protected CheckBox chkViewStateEnableHost;
        protected HtmlGenericControl rowViewStateSessionHistoryCount;
        protected UserControl lblViewStateSessionHistoryCount;
        protected TextBox txtViewStateSessionHistoryCount;
        protected HtmlGenericControl rowViewStateExpiryMinutes;
        protected UserControl lblViewStateExpiryMinutes;
        protected TextBox txtViewStateExpiryMinutes;
        protected Button cmdUpdateViewState;
        protected UserControl lblLicenseInfoName;
        protected Label lblLicenseInfoNameVal;
        protected UserControl lblLicenseInfoEmail;
        protected Label lblLicenseInfoEmailVal;
        protected UserControl lblLicenseInfoPhone;
        protected Label lblLicenseInfoPhoneVal;
        protected UserControl lblLicenseStartDate;
        protected Label lblLicenseStartDateVal;
        protected UserControl lblLicenseEdition;
        protected Label lblLicenseEditionVal;
        protected Label lblUploadLicenseInfo;
        protected UserControl lblUploadLicense;
        protected FileUpload ctlUploadLicense;
        protected Button cmdUploadLicense;
        protected UserControl lblLicenseInfoStatement;
        protected Label lblLicenseInfoStatementVal;

        #endregion

        #region Base Method Implementations

        /// <summary>
        /// OnInit override
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached in OnInit, which runs before Load, so PageLoad and the control
            // events are wired in time for the current request.
            Load += PageLoad;

            //events
            comboCacheProvider.SelectedIndexChanged += (a, ev) => CacheProviderSelectedIndexChanged();
            btnClearPortalCache.Click += ClearPortalCacheClick;
            rblCacheIncludeExclude.SelectedIndexChanged += (a, ev) => PortalCacheIncludeExcludeSelectedIndexChanged();
            rblOutputCacheHeaderIncludeExclude.SelectedIndexChanged += (a, ev) => PortalOutputCacheHeaderIncludeExcludeSelectedIndexChanged();
            rblOutputCacheCookieIncludeExclude.SelectedIndexChanged += OutputCacheCookieIncludeExcludeSelectedIndexChanged;
            // Saves only when every page validator passes. Any exception goes to the DotNetNuke
            // module exception handler instead of escaping the page.
            cmdUpdate.Click += (a, ev) => {
                try {
                    if(Page.IsValid) {
                        UpdateSettings(PortalSettings);

                        // The success message is added only after UpdateSettings has returned from
                        // all of its writes.
                        Skin.AddModuleMessage(this, Localization.GetString("msgSettingsUpdated", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.GreenSuccess);
                    }
                }
                catch(Exception ex) {
                    Exceptions.ProcessModuleLoadException(this, ex);
                }
            };
            cmdUploadLicense.Click += CmdUploadLicenseClick;
            // The warning is shown only when session state runs in-process and "ofs" is chosen.
            // The visibility toggle runs in either case.
            comboViewStateCacheProvider.SelectedIndexChanged += (a, ev) => {
                if(Context.Session.Mode == System.Web.SessionState.SessionStateMode.InProc
                && comboViewStateCacheProvider.SelectedValue == "ofs") {
                    Skin.AddModuleMessage(this, Localization.GetString("msgInprocViewStateSessionHistoryNotUsed", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
                }

                ViewStateCacheProviderSelectedIndexChanged();
            };
            // The session flag is set before the redirect to the same URL. The redirect makes a
            // fresh GET, so PageLoad reloads the stored values and, on finding the flag, shows the
            // confirmation.
            cmdUpdateViewState.Click += (a, ev) => {
                try {
                    if(Page.IsValid) {
                        UpdateViewStateSettings(PortalSettings);
                        Context.Session["vs_pendingreload"] = true;
                        Response.Redirect(Request.Url.ToString());
                    }
                }
                catch(Exception ex) {
                    Exceptions.ProcessModuleLoadException(this, ex);
                }
            };

            // The base OnInit runs after all handlers are attached.
            base.OnInit(e);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// On a postback the controls keep their posted values, because stored settings are loaded
        /// only on the first GET. Loading them on every request would overwrite what the user had
        /// just changed.
        /// </summary>
        private void PageLoad(object a, EventArgs e)
        {
            try {
                if(!Page.IsPostBack) {
                    LoadSettings(PortalSettings);
                }

                // This check runs on every request. Removing the flag right after use makes the
                // message appear once, on the request that follows the view state redirect.
                if(Context.Session["vs_pendingreload"] != null) {
                    Skin.AddModuleMessage(this, Localization.GetString("msgSessionStatePostponed", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.GreenSuccess);
                    Context.Session.Remove("vs_pendingreload");
                }
            }
            catch(Exception exc) {
                Exceptions.ProcessModuleLoadException(this, exc);
            }
        }

        /// <summary>
        /// Event-signature wrapper around the parameterless provider toggle.
        /// </summary>
        private void CacheProviderSelectedIndexChanged(object a, EventArgs e) {
            CacheProviderSelectedIndexChanged();
        }

        /// <summary>
        /// Purges the cache of the provider currently selected in the combo, which may differ from
        /// the saved setting. Recounting afterwards disables the clear button once the count
        /// reaches zero.
        /// </summary>
        private void ClearPortalCacheClick(object a, EventArgs e)
        {
            var cachingProvider = OutputCachingProvider.Instance(comboCacheProvider.SelectedValue);

            cachingProvider.PurgeCache(PortalId);

            CacheProviderSelectedIndexChanged();
        }

        private void CacheIncludeExcludeSelectedIndexChanged(object a, EventArgs e)
        {
            PortalCacheIncludeExcludeSelectedIndexChanged();
        }

        private void OutputCacheHeaderIncludeExcludeSelectedIndexChanged(object a, EventArgs e)
        {
            PortalOutputCacheHeaderIncludeExcludeSelectedIndexChanged();
        }

        private void OutputCacheCookieIncludeExcludeSelectedIndexChanged(object a, EventArgs e)
        {
            PortalOutputCacheCookieIncludeExcludeSelectedIndexChanged();
        }

        /// <summary>
        /// Performs the same save-then-message steps as the cmdUpdate lambda attached in OnInit.
        /// </summary>
        private void CmdUpdateClick(object a, EventArgs e)
        {
            try
            {
                if(Page.IsValid)
                {
                    UpdateSettings(PortalSettings);

                    Skin.AddModuleMessage(this, Localization.GetString("msgSettingsUpdated", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.GreenSuccess);
                }
            }
            catch(Exception ex)
            {
                Exceptions.ProcessModuleLoadException(this, ex);
            }
        }

        /// <summary>
        /// Performs the same warning-then-toggle steps as the comboViewStateCacheProvider lambda
        /// attached in OnInit.
        /// </summary>
        private void ViewStateCacheProviderSelChanged(object a, EventArgs e)
        {
            if(Context.Session.Mode == System.Web.SessionState.SessionStateMode.InProc
            && comboViewStateCacheProvider.SelectedValue == "ofs")
            {
                Skin.AddModuleMessage(this, Localization.GetString("msgInprocViewStateSessionHistoryNotUsed", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
            }

            ViewStateCacheProviderSelectedIndexChanged();
        }

        /// <summary>
        /// Performs the same save, set flag and redirect steps as the cmdUpdateViewState lambda
        /// attached in OnInit.
        /// </summary>
        private void CmdUpdateViewStateClick(object a, EventArgs e)
        {
            try
            {
                if(Page.IsValid)
                {
                    UpdateViewStateSettings(PortalSettings);
                    Context.Session["vs_pendingreload"] = true;

                    Response.Redirect(Request.Url.ToString());
                }
            }
            catch(Exception ex)
            {
                Exceptions.ProcessModuleLoadException(this, ex);
            }
        }

        /// <summary>
        /// The uploaded file goes through these steps: temp file, text, deserialised license,
        /// optional activation, then a refreshed display. Failures inside the inner try become a
        /// warning, and anything outside it goes to the module exception handler.
        /// </summary>
        private void CmdUploadLicenseClick(object a, EventArgs e)
        {
            try
            {
                // When no file was posted, a warning is shown and nothing else happens.
                if(ctlUploadLicense.HasFile == false) {
                    Skin.AddModuleMessage(this, Localization.GetString("msgNoLicenseChosen", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
                    return;
                }

                // GetTempFileName creates an empty file with a unique name and returns its path.
                // SaveAs then writes the upload into it.
                var tempFileName = System.IO.Path.GetTempFileName();

                ctlUploadLicense.SaveAs(tempFileName);

                // Any exception from reading, deserialising or activating, including one from the
                // API helper, is replaced by the generic invalid-license message.
                try {
                    var newLicense = System.IO.File.ReadAllText(tempFileName);

                    var lic = new Licensing.v1_0.ZalnonorLicenseFileSerializer().Deserialize(newLicense);

                    // Activation is requested only when the license has no activation element or
                    // an empty activation id. A file that already carries an id skips this block,
                    // so nothing is stored for it here and only the display is refreshed.
                    if(lic.license.activation == null
                    || String.IsNullOrEmpty(lic.license.activation.id)) {
                        using(var apiReqHelper = new Licensing.v1_0.Api.DnnCachingProviderApiRequestHelper()) {
                            // The raw file text and the installation id are sent. On success, the
                            // license XML returned in the response is what gets applied to this
                            // portal, not the uploaded text.
                            var activationResponse = apiReqHelper.activateLicense(newLicense, CachingProviderController.GetInstallationId());
                            if(activationResponse.success) {
                                CachingProviderController.ApplyLicense(PortalId, activationResponse.licenseXml);

                                Skin.AddModuleMessage(this, Localization.GetString("msgActivationSucceeded", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.GreenSuccess);
                            }
                            else {
                                // When activation fails, the error text from the response is shown
                                // as a warning, as received.
                                Skin.AddModuleMessage(this, activationResponse.errorMessage, Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
                            }
                        }
                    }

                    //update display
                    System.IO.File.Delete(tempFileName);
                    // Re-reads the stored license, so the labels show whatever is now stored for
                    // the portal.
                    LoadLicenseInfo();
                }
                catch(Exception) {
                    // This shows the generic invalid-license warning for any failure inside the
                    // inner try.
                    Skin.AddModuleMessage(this, Localization.GetString("msgInvalidLicenseFile", LocalResourceFile), Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
                }
            }
            catch(Exception ex)
            {
                Exceptions.ProcessModuleLoadException(this, ex);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The output cache section is loaded first, then view state, then the license details.
        /// Each part fills only its own controls.
        /// </summary>
        private void LoadSettings(PortalSettings portalSettings)
        {
            LoadPortalProviderConfiguration(portalSettings);
            LoadViewStateConfiguration(portalSettings);
            LoadLicenseInfo();
        }

        /// <summary>
        /// Rebuilds the provider list, then applies stored values over the defaults and finally
        /// sets row visibility to match.
        /// </summary>
        private void LoadPortalProviderConfiguration(PortalSettings portalSettings)
        {
            // Binds the provider names returned by OutputCachingProvider.GetProviderList, so the
            // item text and value both come from that list.
            comboCacheProvider.DataSource = OutputCachingProvider.GetProviderList();
            comboCacheProvider.DataBind();

            //add default provider
            comboCacheProvider.Items.Insert(0, new ListItem(Localization.GetString("DefaultProvider"), ""));
            //remove the built-in page output provider from the drop down list
            var pageOutputProvider = comboCacheProvider.Items.FindByValue("imbpagecache");
			if(pageOutputProvider != null) {
				comboCacheProvider.Items.Remove(pageOutputProvider);
			}

            //clear selection
            comboCacheProvider.ClearSelection();
            // Preselects the default entry so the combo has a defined value when no stored setting
            // exists. SetProperty below overrides it only if the key is present.
            comboCacheProvider.Items[0].Selected = true;

            rblCacheIncludeExclude.ClearSelection();
            // The first include/exclude item is the starting choice before stored values are
            // applied. At least one item must exist in the markup.
            rblCacheIncludeExclude.Items[0].Selected = true;

            // One dictionary read serves all the SetProperty calls below. A key missing from it
            // leaves that control at the default set above or in the markup.
            var settings = PortalController.GetPortalSettingsDictionary(portalSettings.PortalId);

            // Each key read here is written back under the same name by UpdateSettings, so the two
            // lists must stay in step.
            SetProperty(comboCacheProvider, settings, "OutputCacheProvider");
            SetProperty(txtCacheDuration, settings, "OutputCacheDuration");
            SetProperty(rblCacheIncludeExclude, settings, "OutputCacheIncludeExcludeVaryBy");
            SetProperty(txtIncludeVaryBy, settings, "OutputCacheIncludeVaryBy");
            SetProperty(txtExcludeVaryBy, settings, "OutputCacheExcludeVaryBy");
            SetProperty(txtMaxVaryByCount, settings, "OutputCacheMaxVaryByCount");

            SetProperty(rblOutputCacheHeaderIncludeExclude, settings, "OutputCacheHeaderIncludeExclude");
            SetProperty(txtOutputCacheHeaderInclude, settings, "OutputCacheHeaderInclude");
            SetProperty(txtOutputCacheHeaderExclude, settings, "OutputCacheHeaderExclude");
            SetProperty(rblOutputCacheCookieIncludeExclude, settings, "OutputCacheCookieIncludeExclude");
            SetProperty(txtOutputCacheCookieInclude, settings, "OutputCacheCookieInclude");
            SetProperty(txtOutputCacheCookieExclude, settings, "OutputCacheCookieExclude");

            // Runs last so row visibility reflects the values just loaded, including the header
            // and cookie toggles that it calls at the end.
            CacheProviderSelectedIndexChanged();
        }

        /// <summary>
        /// With a provider chosen, shows its rows and totals the cached items over every tab of the
        /// portal. With the empty default, hides those rows. For example, three tabs holding 2, 0
        /// and 5 items give 7, so the clear button is enabled. All zeros disable it.
        /// </summary>
        private void CacheProviderSelectedIndexChanged()
        {
            // The empty value is the default entry inserted at index 0 by
            // LoadPortalProviderConfiguration.
            if(!String.IsNullOrEmpty(comboCacheProvider.SelectedValue))
            {
                rowCacheDuration.Visible = true;
                rowCacheIncludeExclude.Visible = true;
                rowMaxVaryByCount.Visible = true;
                btnClearPortalCache.Visible = true;

                //Toggle VaryBy
                PortalCacheIncludeExcludeSelectedIndexChanged();

                rowCacheStatus.Visible = true;
                var itemCount = 0;

                var cachingProvider = OutputCachingProvider.Instance(comboCacheProvider.SelectedValue);
                // GetTabsByPortal returns a dictionary, so each entry's Value holds the tab whose
                // ID is passed to the provider.
                var allTabs = new TabController().GetTabsByPortal(PortalId);

                foreach(var tab in allTabs) {
                    itemCount += cachingProvider.GetItemCount(tab.Value.TabID);
                }

                if(itemCount == 0)
                {
                    btnClearPortalCache.Enabled = false;
                }
                else
                {
                    btnClearPortalCache.Enabled = true;
                }

                // The localized "CachedItems" text is used as a format string, with the total
                // passed as argument 0.
                lblCachedItemCount.Text = String.Format(Localization.GetString("CachedItems", LocalResourceFile), itemCount);
            }
            else
            {
                // In the default case both vary-by rows are hidden directly instead of calling the
                // include/exclude toggle, which would show one of them.
                rowCacheStatus.Visible = false;
                rowCacheDuration.Visible = false;
                rowCacheIncludeExclude.Visible = false;
                rowMaxVaryByCount.Visible = false;

                //Toggle VaryBy
                rowExcludeVaryBy.Visible = false;
                rowIncludeVaryBy.Visible = false;
            }

            // The header and cookie rows are toggled whether or not a provider is selected, so
            // they stay visible even for the default provider.
            PortalOutputCacheHeaderIncludeExcludeSelectedIndexChanged();
            PortalOutputCacheCookieIncludeExcludeSelectedIndexChanged();
        }

        /// <summary>
        /// With no item selected, the first item is selected first. The value "include" shows the
        /// include box, and any other value shows the exclude box.
        /// </summary>
        private void PortalCacheIncludeExcludeSelectedIndexChanged()
        {
            if(rblCacheIncludeExclude.SelectedItem == null) { rblCacheIncludeExclude.Items[0].Selected = true; }

            if(rblCacheIncludeExclude.SelectedValue == "include")
            {
                rowExcludeVaryBy.Visible = false;
                rowIncludeVaryBy.Visible = true;
            }
            else
            {
                rowExcludeVaryBy.Visible = true;
                rowIncludeVaryBy.Visible = false;
            }
        }

        private void PortalOutputCacheHeaderIncludeExcludeSelectedIndexChanged()
        {
            // With no item selected, this list falls back to its second item. The vary-by and
            // cookie lists fall back to their first.
            if(rblOutputCacheHeaderIncludeExclude.SelectedItem == null) { rblOutputCacheHeaderIncludeExclude.Items[1].Selected = true; }

            if(rblOutputCacheHeaderIncludeExclude.SelectedValue == "include")
            {
                rowOutputCacheHeaderExclude.Visible = false;
                rowOutputCacheHeaderInclude.Visible = true;
            }
            else
            {
                rowOutputCacheHeaderExclude.Visible = true;
                rowOutputCacheHeaderInclude.Visible = false;
            }
        }

        /// <summary>
        /// Same rule as the other toggles, with the first item as the fallback. Only "include"
        /// shows the include box.
        /// </summary>
        private void PortalOutputCacheCookieIncludeExcludeSelectedIndexChanged()
        {
            if(rblOutputCacheCookieIncludeExclude.SelectedItem == null) { rblOutputCacheCookieIncludeExclude.Items[0].Selected = true; }

            if(rblOutputCacheCookieIncludeExclude.SelectedValue == "include")
            {
                rowOutputCacheCookieExclude.Visible = false;
                rowOutputCacheCookieInclude.Visible = true;
            }
            else
            {
                rowOutputCacheCookieExclude.Visible = true;
                rowOutputCacheCookieInclude.Visible = false;
            }
        }

        /// <summary>
        /// Writes all twelve output cache settings on every save, including those in hidden rows.
        /// Values in hidden fields are therefore stored again as they stand. Text is stored as
        /// typed, with no parsing beyond the page validators.
        /// </summary>
        private void UpdateSettings(PortalSettings portalSettings)
        {
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheProvider", comboCacheProvider.SelectedValue);

            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheDuration", txtCacheDuration.Text);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheIncludeExcludeVaryBy", rblCacheIncludeExclude.SelectedValue);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheIncludeVaryBy", txtIncludeVaryBy.Text);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheExcludeVaryBy", txtExcludeVaryBy.Text);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheMaxVaryByCount", txtMaxVaryByCount.Text);

            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheHeaderIncludeExclude", rblOutputCacheHeaderIncludeExclude.SelectedValue);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheHeaderInclude", txtOutputCacheHeaderInclude.Text);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheHeaderExclude", txtOutputCacheHeaderExclude.Text);

            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheCookieIncludeExclude", rblOutputCacheCookieIncludeExclude.SelectedValue);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheCookieInclude", txtOutputCacheCookieInclude.Text);
            PortalController.UpdatePortalSetting(portalSettings.PortalId, "OutputCacheCookieExclude", txtOutputCacheCookieExclude.Text);
        }

        /// <summary>
        /// Applies one stored setting to a control only when the key exists. Types are matched
        /// exactly with ReferenceEquals, so a subclass of TextBox, DropDownList or RadioButtonList
        /// matches none of the branches and is left unchanged.
        /// </summary>
        void SetProperty(System.Web.UI.Control ctl, StringDictionary settings, string key)
        {
            string val;
            if (!settings.TryGetValue(key, out val))
                return;

            var ctlType = ctl.GetType();
            if (ReferenceEquals(ctlType, typeof(TextBox)))
            {
                ((TextBox)ctl).Text = string.IsNullOrEmpty(val) ? string.Empty : val;
                return;
            }
            if (ReferenceEquals(ctl.GetType(), typeof(DropDownList)))
            {
                ((DropDownList)ctl).ClearSelection();
                // An empty stored value leaves the list with nothing selected. Setting a value
                // that is not among the list's items makes SelectedValue throw, and PageLoad's
                // catch hands the exception to the module exception handler.
                if (!string.IsNullOrEmpty(val))
                {
                    ((DropDownList) ctl).SelectedValue = val;
                }
            }
            else if (ReferenceEquals(ctl.GetType(), typeof(RadioButtonList)))
            {
                ((RadioButtonList)ctl).ClearSelection();
                // An empty stored value leaves no radio item selected until a toggle method picks
                // its fallback item.
                if (!string.IsNullOrEmpty(val))
                    ((RadioButtonList)ctl).SelectedValue = val;
            }
        }

        #endregion

        #region Event Handlers for View State Cache Settings

        /// <summary>
        /// Items are added rather than bound, and this runs only on the first GET through
        /// LoadSettings. On postbacks the list is restored from view state without duplicates.
        /// </summary>
        private void LoadViewStateConfiguration(PortalSettings portalSettings)
        {
            comboViewStateCacheProvider.Items.Add(
                new ListItem(
                    Localization.GetString("ViewStateCacheProvider_Default", LocalResourceFile),
                    "Default"));
            comboViewStateCacheProvider.Items.Add(
                new ListItem(
                    Localization.GetString("ViewStateCacheProvider_Ofs", LocalResourceFile),
                    "ofs"));
            comboViewStateCacheProvider.Items.Add(
                new ListItem(
                    Localization.GetString("ViewStateCacheProvider_Session", LocalResourceFile),
                    "Session"));
            comboViewStateCacheProvider.Items.Add(
                new ListItem(
                    Localization.GetString("ViewStateCacheProvider_NoViewState", LocalResourceFile),
                    "NoViewState"));

            comboViewStateCacheProvider.ClearSelection();
            // "Default" is the starting choice. A non-empty stored value below replaces it.
            comboViewStateCacheProvider.Items[0].Selected = true;

            string vsCacheProvider = PortalController.GetPortalSetting(
                "ViewStateCacheProvider",
                portalSettings.PortalId,
                null);

            if (!string.IsNullOrEmpty(vsCacheProvider))
            {
                comboViewStateCacheProvider.SelectedValue = vsCacheProvider;
            }

            // When nothing is stored, anonymous and authenticated users default to enabled, and
            // portal admins and hosts default to disabled.
            chkViewStateEnableAnonymous.Checked =
                PortalController.GetPortalSettingAsBoolean("ViewStateEnableAnonymous", portalSettings.PortalId, true);
            chkViewStateEnableAuth.Checked =
                PortalController.GetPortalSettingAsBoolean("ViewStateEnableAuthenticated", portalSettings.PortalId, true);
            chkViewStateEnablePortalAdmin.Checked =
                PortalController.GetPortalSettingAsBoolean("ViewStateEnablePortalAdmin", portalSettings.PortalId, false);
            chkViewStateEnableHost.Checked =
                PortalController.GetPortalSettingAsBoolean("ViewStateEnableHost", portalSettings.PortalId, false);
            // When nothing is stored, the history count defaults to "1" and the expiry to "45"
            // minutes. Both are kept as text.
            txtViewStateSessionHistoryCount.Text = PortalController.GetPortalSetting(
                "ViewStateSessionHistoryCount",
                portalSettings.PortalId,
                "1");
            txtViewStateExpiryMinutes.Text = PortalController.GetPortalSetting(
                "ViewStateExpiryMinutes",
                portalSettings.PortalId,
                "45");

            // Sets row visibility for the provider just loaded.
            ViewStateCacheProviderSelectedIndexChanged();
        }

        /// <summary>
        /// Saves every view state setting, whatever rows are visible. The check boxes are stored
        /// through bool.ToString, so as "True" or "False".
        /// </summary>
        private void UpdateViewStateSettings(PortalSettings portalSettings)
        {
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateCacheProvider", comboViewStateCacheProvider.SelectedValue);
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateEnableAnonymous", chkViewStateEnableAnonymous.Checked.ToString());
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateEnableAuthenticated", chkViewStateEnableAuth.Checked.ToString());
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateEnablePortalAdmin", chkViewStateEnablePortalAdmin.Checked.ToString());
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateEnableHost", chkViewStateEnableHost.Checked.ToString());
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId,
                "ViewStateSessionHistoryCount",
                txtViewStateSessionHistoryCount.Text);
            PortalController.UpdatePortalSetting(
                portalSettings.PortalId, "ViewStateExpiryMinutes", txtViewStateExpiryMinutes.Text);
        }

        /// <summary>
        /// Only "Session" and "NoViewState" show the option rows, and the history count appears
        /// only for "Session". "Default", "ofs" and any other value hide all six rows.
        /// </summary>
        private void ViewStateCacheProviderSelectedIndexChanged()
        {
            string sel = comboViewStateCacheProvider.SelectedValue;
            switch (sel)
            {
                case "Session":
                case "NoViewState":
                    rowViewStateEnableAnonymous.Visible = true;
                    rowViewStateEnableAuth.Visible = true;
                    rowViewStateEnablePortalAdmin.Visible = true;
                    rowViewStateEnableHost.Visible = true;
                    rowViewStateSessionHistoryCount.Visible = sel == "Session";
                    rowViewStateExpiryMinutes.Visible = true;
                    break;

                default:
                    rowViewStateEnableAnonymous.Visible = false;
                    rowViewStateEnableAuth.Visible = false;
                    rowViewStateEnablePortalAdmin.Visible = false;
                    rowViewStateEnableHost.Visible = false;
                    rowViewStateSessionHistoryCount.Visible = false;
                    rowViewStateExpiryMinutes.Visible = false;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Fills the license labels from the stored license for this portal, or from the default
        /// setting that ReadPortalOrDefaultSetting falls back to. An empty result returns at once
        /// and leaves the labels unchanged.
        /// </summary>
        private void LoadLicenseInfo() {
            try {
                var licenseXml = CachingProviderController.ReadPortalOrDefaultSetting(PortalId);
                if(String.IsNullOrEmpty(licenseXml)) {
                    return;
                }

                var lic = new Licensing.v1_0.ZalnonorLicenseFileSerializer().Deserialize(licenseXml);
                var licStmt = lic.license.statement;

                lblLicenseInfoNameVal.Text = licStmt.client.name;
                lblLicenseInfoEmailVal.Text = licStmt.client.email;
                lblLicenseInfoPhoneVal.Text = licStmt.client.phoneNumber;

                // Re-parsing through XDocument gives the XML back indented. HtmlEncode then makes
                // the tags show as text inside the pre block instead of being read as markup.
                licenseXml = System.Xml.Linq.XDocument.Parse(licenseXml).ToString();
                lblLicenseInfoStatementVal.Text = "<pre class=\"lic_statement\">" + Context.Server.HtmlEncode(licenseXml) + "</pre>";

                // When the license holds no info for this product, the start date and edition
                // labels are not set.
                var licInfo = lic.getProduct<Licensing.v1_0.Product.DnnCachingProvider.DnnCachingProviderLicenseInfo>();
                if(licInfo != null) {
                    lblLicenseStartDateVal.Text = licInfo.startDate.ToString("dd-MM-yyyy");
                    lblLicenseEditionVal.Text = licInfo.edition.ToString();

                    if(licInfo.isTrial)
                    {
                        // The trial end is the start date plus numberOfDays. For example, day 0
                        // plus 30 days ends on day 30. The message is a red error once that end is
                        // at or before the current UTC time, and a yellow warning before then.
                        var endDate = licInfo.startDate.AddDays(licInfo.numberOfDays.Value);
                        Skin.AddModuleMessage(this, String.Format(Localization.GetString("msgLicenseTrial", LocalResourceFile), endDate.ToString("dd-MM-yyyy")), (endDate <= DateTime.UtcNow)?
                            Skins.Controls.ModuleMessage.ModuleMessageType.RedError : Skins.Controls.ModuleMessage.ModuleMessageType.YellowWarning);
                    }
                }
            }
            catch(Exception ex) {
                // Any failure is only logged. Labels filled before the failure keep their new
                // text.
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }
        }

        #region IActionable Members
        /// <summary>
        /// Each call returns a new, empty collection, so the module adds no entries to the action
        /// menu.
        /// </summary>
        public ModuleActionCollection ModuleActions {
            get {
                var actions = new ModuleActionCollection();
                return actions;
            }
        }
        #endregion
    }
}

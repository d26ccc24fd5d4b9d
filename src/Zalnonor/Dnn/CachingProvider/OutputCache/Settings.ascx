<%@ Control Language="C#" AutoEventWireup="false" Inherits="Zalnonor.Dnn.CachingProvider.OutputCache.Settings" %>
<%@ Register TagPrefix="dnn" Namespace="DotNetNuke.UI.UserControls" Assembly="DotNetNuke" %>
<ul class="dnnAdminTabNav">
    <li id="lnkOutputCacheSettings" runat="server"><a href="#outputCacheSettings">Output Cache</a></li>
    <li id="lnkViewStateCacheSettings" runat="server"><a href="#viewStateCacheSettings">View State</a></li>
    <li id="lnkLicenseInfo" runat="server"><a href="#licenseInfo">License</a></li>
</ul>
<fieldset id="outputCacheSettings">
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblCacheProvider" runat="server" ResourceKey="CacheProvider" ControlName="comboCacheProvider" />
        <asp:DropDownList ID="comboCacheProvider" runat="server" AutoPostBack="true" DataTextField="Key" DataValueField="Key" />
    </div>
    <div class="dnnFormItem" id="rowCacheStatus" runat="server">
        <dnn:LabelControl ID="lblCacheStatus" runat="server" ResourceKey="CacheStatus" ControlName="btnClearPortalCache" />
        <asp:Label ID="lblCachedItemCount" runat="server" />
        <asp:LinkButton ID="btnClearPortalCache" runat="server" CausesValidation="false">Clear</asp:LinkButton>
    </div>
    <div class="dnnFormItem" id="rowCacheDuration" runat="server">
        <dnn:LabelControl ID="lblCacheDuration" runat="server" ResourceKey="CacheDuration" ControlName="txtCacheDuration" />
        <asp:TextBox ID="txtCacheDuration" runat="server" />
        <asp:CompareValidator ID="ctlCacheTimeValidator" runat="server" ControlToValidate="txtCacheDuration" Operator="DataTypeCheck" Type="Integer" Display="Dynamic" CssClass="dnnFormMessage dnnFormError" Text="The duration must be a whole number of seconds." />
        <asp:Label ID="lblCacheDurationInfo" runat="server" Text="Seconds that a page stays in the cache." />
    </div>
    <div class="dnnFormItem" id="rowCacheIncludeExclude" runat="server">
        <dnn:LabelControl ID="lblCacheIncludeExclude" runat="server" ResourceKey="CacheIncludeExclude" ControlName="rblCacheIncludeExclude" />
        <asp:RadioButtonList ID="rblCacheIncludeExclude" runat="server" AutoPostBack="true" RepeatDirection="Horizontal">
            <asp:ListItem Value="include">Include</asp:ListItem>
            <asp:ListItem Value="exclude">Exclude</asp:ListItem>
        </asp:RadioButtonList>
    </div>
    <div class="dnnFormItem" id="rowIncludeVaryBy" runat="server">
        <dnn:LabelControl ID="lblIncludeVaryBy" runat="server" ResourceKey="IncludeVaryBy" ControlName="txtIncludeVaryBy" />
        <asp:TextBox ID="txtIncludeVaryBy" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowExcludeVaryBy" runat="server">
        <dnn:LabelControl ID="lblExcludeVaryBy" runat="server" ResourceKey="ExcludeVaryBy" ControlName="txtExcludeVaryBy" />
        <asp:TextBox ID="txtExcludeVaryBy" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowMaxVaryByCount" runat="server">
        <dnn:LabelControl ID="lblMaxVaryByCount" runat="server" ResourceKey="MaxVaryByCount" ControlName="txtMaxVaryByCount" />
        <asp:TextBox ID="txtMaxVaryByCount" runat="server" />
        <asp:CompareValidator ID="ctlMaxVaryByCountValidator" runat="server" ControlToValidate="txtMaxVaryByCount" Operator="DataTypeCheck" Type="Integer" Display="Dynamic" CssClass="dnnFormMessage dnnFormError" Text="The count must be a whole number." />
    </div>
    <asp:Label ID="lblOutputCacheHeaderNote" runat="server" Text="Response headers stored with a cached page." />
    <div class="dnnFormItem" id="rowOutputCacheHeaderIncludeExclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheHeaderIncludeExclude" runat="server" ResourceKey="OutputCacheHeaderIncludeExclude" ControlName="rblOutputCacheHeaderIncludeExclude" />
        <asp:RadioButtonList ID="rblOutputCacheHeaderIncludeExclude" runat="server" AutoPostBack="true" RepeatDirection="Horizontal">
            <asp:ListItem Value="include">Include</asp:ListItem>
            <asp:ListItem Value="exclude">Exclude</asp:ListItem>
        </asp:RadioButtonList>
    </div>
    <div class="dnnFormItem" id="rowOutputCacheHeaderInclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheHeaderInclude" runat="server" ResourceKey="OutputCacheHeaderInclude" ControlName="txtOutputCacheHeaderInclude" />
        <asp:TextBox ID="txtOutputCacheHeaderInclude" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowOutputCacheHeaderExclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheHeaderExclude" runat="server" ResourceKey="OutputCacheHeaderExclude" ControlName="txtOutputCacheHeaderExclude" />
        <asp:TextBox ID="txtOutputCacheHeaderExclude" runat="server" />
    </div>
    <asp:Label ID="lblOutputCacheCookieNote" runat="server" Text="Cookies stored with a cached page." />
    <div class="dnnFormItem" id="rowOutputCacheCookieIncludeExclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheCookieIncludeExclude" runat="server" ResourceKey="OutputCacheCookieIncludeExclude" ControlName="rblOutputCacheCookieIncludeExclude" />
        <asp:RadioButtonList ID="rblOutputCacheCookieIncludeExclude" runat="server" AutoPostBack="true" RepeatDirection="Horizontal">
            <asp:ListItem Value="include">Include</asp:ListItem>
            <asp:ListItem Value="exclude">Exclude</asp:ListItem>
        </asp:RadioButtonList>
    </div>
    <div class="dnnFormItem" id="rowOutputCacheCookieInclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheCookieInclude" runat="server" ResourceKey="OutputCacheCookieInclude" ControlName="txtOutputCacheCookieInclude" />
        <asp:TextBox ID="txtOutputCacheCookieInclude" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowOutputCacheCookieExclude" runat="server">
        <dnn:LabelControl ID="lblOutputCacheCookieExclude" runat="server" ResourceKey="OutputCacheCookieExclude" ControlName="txtOutputCacheCookieExclude" />
        <asp:TextBox ID="txtOutputCacheCookieExclude" runat="server" />
    </div>
    <asp:Button ID="cmdUpdate" runat="server" Text="Update" CssClass="dnnPrimaryAction" />
</fieldset>
<fieldset id="viewStateCacheSettings">
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblViewStateCacheProvider" runat="server" ResourceKey="ViewStateCacheProvider" ControlName="comboViewStateCacheProvider" />
        <asp:DropDownList ID="comboViewStateCacheProvider" runat="server" AutoPostBack="true" />
    </div>
    <div class="dnnFormItem" id="rowViewStateEnableAnonymous" runat="server">
        <dnn:LabelControl ID="lblViewStateEnableAnonymous" runat="server" ResourceKey="ViewStateEnableAnonymous" ControlName="chkViewStateEnableAnonymous" />
        <asp:CheckBox ID="chkViewStateEnableAnonymous" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowViewStateEnableAuth" runat="server">
        <dnn:LabelControl ID="lblViewStateEnableAuth" runat="server" ResourceKey="ViewStateEnableAuth" ControlName="chkViewStateEnableAuth" />
        <asp:CheckBox ID="chkViewStateEnableAuth" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowViewStateEnablePortalAdmin" runat="server">
        <dnn:LabelControl ID="lblViewStateEnablePortalAdmin" runat="server" ResourceKey="ViewStateEnablePortalAdmin" ControlName="chkViewStateEnablePortalAdmin" />
        <asp:CheckBox ID="chkViewStateEnablePortalAdmin" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowViewStateEnableHost" runat="server">
        <dnn:LabelControl ID="lblViewStateEnableHost" runat="server" ResourceKey="ViewStateEnableHost" ControlName="chkViewStateEnableHost" />
        <asp:CheckBox ID="chkViewStateEnableHost" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowViewStateSessionHistoryCount" runat="server">
        <dnn:LabelControl ID="lblViewStateSessionHistoryCount" runat="server" ResourceKey="ViewStateSessionHistoryCount" ControlName="txtViewStateSessionHistoryCount" />
        <asp:TextBox ID="txtViewStateSessionHistoryCount" runat="server" />
    </div>
    <div class="dnnFormItem" id="rowViewStateExpiryMinutes" runat="server">
        <dnn:LabelControl ID="lblViewStateExpiryMinutes" runat="server" ResourceKey="ViewStateExpiryMinutes" ControlName="txtViewStateExpiryMinutes" />
        <asp:TextBox ID="txtViewStateExpiryMinutes" runat="server" />
    </div>
    <asp:Button ID="cmdUpdateViewState" runat="server" Text="Update" CssClass="dnnPrimaryAction" />
</fieldset>
<fieldset id="licenseInfo">
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseInfoName" runat="server" ResourceKey="LicenseInfoName" ControlName="lblLicenseInfoNameVal" />
        <asp:Label ID="lblLicenseInfoNameVal" runat="server" />
    </div>
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseInfoEmail" runat="server" ResourceKey="LicenseInfoEmail" ControlName="lblLicenseInfoEmailVal" />
        <asp:Label ID="lblLicenseInfoEmailVal" runat="server" />
    </div>
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseInfoPhone" runat="server" ResourceKey="LicenseInfoPhone" ControlName="lblLicenseInfoPhoneVal" />
        <asp:Label ID="lblLicenseInfoPhoneVal" runat="server" />
    </div>
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseStartDate" runat="server" ResourceKey="LicenseStartDate" ControlName="lblLicenseStartDateVal" />
        <asp:Label ID="lblLicenseStartDateVal" runat="server" />
    </div>
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseEdition" runat="server" ResourceKey="LicenseEdition" ControlName="lblLicenseEditionVal" />
        <asp:Label ID="lblLicenseEditionVal" runat="server" />
    </div>
    <asp:Label ID="lblUploadLicenseInfo" runat="server" Text="Upload a licence file to activate and apply it." />
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblUploadLicense" runat="server" ResourceKey="UploadLicense" ControlName="ctlUploadLicense" />
        <asp:FileUpload ID="ctlUploadLicense" runat="server" />
        <asp:Button ID="cmdUploadLicense" runat="server" Text="Upload" CausesValidation="false" />
    </div>
    <div class="dnnFormItem">
        <dnn:LabelControl ID="lblLicenseInfoStatement" runat="server" ResourceKey="LicenseInfoStatement" ControlName="lblLicenseInfoStatementVal" />
        <asp:Label ID="lblLicenseInfoStatementVal" runat="server" />
    </div>
</fieldset>

/*
 * Keeps license file contents in the database under a portal-specific key or a shared default key,
 * and answers feature checks for a portal through LicenseValidator. HasFeature loads a portal's
 * license once per portal id into a static dictionary, registers it with the validator, then asks
 * the validator for the feature. ApplyLicense writes new contents and empties that dictionary, so
 * the next check reloads and re-registers. GetConnectionInstallationId and
 * BuildPortalLicenseMessage are handed to the validator as callbacks at registration.
 * UpgradeModule, for version 02.00.00, requests a trial license using host settings, applies it
 * and adds admin pages, then runs the upgrades of two other controllers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using DotNetNuke.Application;
using DotNetNuke.Common;
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Host;
using Zalnonor.Licensing.v1_0;
using Zalnonor.Licensing.v1_0.Api;
using Zalnonor.Licensing.v1_0.Api.Model;
using Zalnonor.Licensing.v1_0.Product;
using Zalnonor.Licensing.v1_0.Product.DnnCachingProvider;
using DotNetNuke.Common.Utilities;
using System.Net;
using DotNetNuke.Framework;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Log.EventLog;
using DotNetNuke.Services.Upgrade;
using Exceptions = DotNetNuke.Services.Exceptions.Exceptions;

namespace Zalnonor.Dnn.CachingProvider
{

	public class CachingProviderController : DotNetNuke.Entities.Modules.IUpgradeable
	{

		#region Static methods

		/// <summary>
		/// Maps a portal id string to the license contents read for it. Null or empty results are
		/// stored too, so a portal without a license is not re-read from the database until
		/// ApplyLicense clears the store.
		/// </summary>
		static ConcurrentDictionary<string, string> _cacheResultStore = new ConcurrentDictionary<string, string>();

		#region DB Operations

		internal static string ReadSetting(string a_settingKey)
		{
			return
				DataProvider.Instance().ExecuteScalar<string                                                     >
					( "dnncachingprovider_getPortalLicense"
					, a_settingKey
					);
		}


		internal static void WriteSetting( string a_settingKey, string a_licenseContent )
		{
			DataProvider.Instance().ExecuteNonQuery
				( "dnncachingprovider_setPortalLicense"
				, a_settingKey
				, a_licenseContent
				);
		}
		#endregion

		internal static void RegisterLicense( int a_portalId, string a_licenseContent )
		{
			LicenseValidator.instance().registerLicenseContent
				( typeof( CachingProviderController )
				, a_licenseContent
				, GetConnectionInstallationId
				, BuildPortalLicenseMessage
				, a_portalId.ToString()
				);
		}


		internal static string ReadPortalOrDefaultSetting( int? a_portalId )
		{
			string defaultKey = ResourceStrings.ResolveString( 1049193 );
			// The specific key is formatted with the portal id; with a null id it is never read,
			// because the lookup below is skipped.
			string specificKey = string.Format( ResourceStrings.ResolveString( 1049273 )
			                                  , a_portalId );
			// the portal specific license takes precedence over the default license

			string result = null;
			if ( a_portalId!=null )
				result = ReadSetting( specificKey );

			// A missing or empty portal value falls back to the default key, so one default
			// license covers every portal that lacks its own.
			if ( string.IsNullOrEmpty( result ) )
				result = ReadSetting( defaultKey );

			return result;
		}

		internal static void ApplyLicense( int? a_portalId, string a_licenseFileContents)
		{
			ZalnonorLicenseFile licenseFile = new ZalnonorLicenseFileSerializer().Deserialize( a_licenseFileContents );
			DnnCachingProviderLicenseInfo license = licenseFile.getProduct<DnnCachingProviderLicenseInfo>();

			if ( license != null )
			{
				string cacheKey;
				// Standard edition contents are stored under the portal-specific key; any other
				// edition goes to the shared default key.
				if ( license.edition == DnnCachingProviderEdition.Standard )
					cacheKey = string.Format( ResourceStrings.ResolveString( 1049273 )
					                        , a_portalId
					                        );
				else
					cacheKey = ResourceStrings.ResolveString( 1049193 );

				WriteSetting( cacheKey, a_licenseFileContents );
				// Clearing forces every portal's next HasFeature call to reread settings and
				// register again, so the new contents take effect.
				_cacheResultStore.Clear();
			}
			else
				throw new InvalidOperationException( ResourceStrings.ResolveString( 1049293 ) );
		}

		internal static bool HasFeature( int a_portalId, string a_requestedFeature )
		{
		  bool result;
			try
			{
				// The factory runs only when the portal id is not yet stored. It reads the license
				// and registers non-empty contents with the validator before the value is cached.
				// Under concurrent calls the factory may run more than once, but only one value is
				// kept.
				string license = _cacheResultStore.GetOrAdd( a_portalId.ToString()
				                                           , s1 =>
				                                             {
					                                             string s2 = ReadPortalOrDefaultSetting( a_portalId
					                                                                        );
					                                             if ( !string.IsNullOrEmpty( s2 ) )
						                                             RegisterLicense( a_portalId
						                                                               , s2 );
					                                             return s2;
				                                             }
				                                           );
				// With no license stored for the portal or the default, the feature is reported
				// absent without consulting the validator.
				if ( string.IsNullOrEmpty( license ) )
					return default( bool );

				// The portal id string passed here matches the id that RegisterLicense supplied,
				// which links this query to that portal's registered license.
				result = LicenseValidator.instance().hasFeatureLicense( a_requestedFeature
				                                                      , string.Empty //licenseRetrievalPath
				                                                      , a_portalId.ToString()
				                                                      );
			}
			catch (Exception exc)
			{
				Exceptions.LogException(exc);
				return default(bool);
			}
			return result;
		}



		internal static void WriteLog( LogInfo a_logInfo )
		{
			ServiceLocator<IEventLogController, EventLogController>.Instance.AddLog( a_logInfo );
		}

		#region Licensing callbacks

		internal static string GetInstallationId()
		{
			return GetConnectionInstallationId( string.Empty );
		}

		/// <summary>
		/// The argument is not used. The id comes from the validator callback applied to the
		/// database connection string, so installations sharing one database get the same id.
		/// </summary>
		internal static string GetConnectionInstallationId( string installationId )
		{			
			string connectionString = DataProvider.Instance().ConnectionString;
			string result = LicenseValidator.default2InstallationIdCallback( connectionString );

			return result;
		}


		internal static string BuildPortalLicenseMessage(ZalnonorLicenseFile licenseObject, ProductLicenseInfoBase a_licenseInfo)
		{
			var license = a_licenseInfo as DnnCachingProviderLicenseInfo;
			if (license != null)
			{
				// Only Standard edition licenses are checked against the current portal. Other
				// editions, and license info of another type, return null, which means no
				// objection.
				if (license.edition == DnnCachingProviderEdition.Standard)
				{
					PortalSettings portalSettings = Globals.GetPortalSettings();
					int currentPortalId = portalSettings.PortalId;

					//Require the portal ID to be set - a trial version with portal ID available should _not_ be accepted on all portals
					if (!license.portalId.HasValue || license.portalId.Value != currentPortalId)
					{
						return string.Format(ResourceStrings.ResolveString(1049868), currentPortalId);
					}
				}
			}

			return null;
		}
		#endregion

		#endregion Static methods



		#region IUpgradeable Members

		public string UpgradeModule(string version)
		{
			List<string> results = new List<string>();

			try
			{
				// Only version 02.00.00 does work here; any other version falls to the default
				// case.
				switch (version)
				{
					case "02.00.00":
						Dictionary<string, string> hostSettings = Host.GetHostSettingsDictionary();
						string api_Key;
						// A missing host setting leaves the variable null, and that null is passed
						// on to the trial request.
						hostSettings.TryGetValue(ResourceStrings.ResolveString(1049970), out api_Key);

						string api_Pass;
						hostSettings.TryGetValue(ResourceStrings.ResolveString(1049954), out api_Pass);

						

						try
						{
							using ( var api = new DnnCachingProviderApiRequestHelper() )
							{
								TrialLicenseResponse tlr =
									api.requestTrialLicense( api_Key
									                       , string.Empty
									                       , api_Pass
									                       , string.Empty
									                       , GetInstallationId()
									                       );
								// A successful trial is applied with no portal id, so ApplyLicense
								// picks the storage key from the license's edition.
								if ( tlr.success )
									ApplyLicense( null
									                   , tlr.licenseXml
									                   );
								else
									results.Add( string.Format( ResourceStrings.ResolveString( 1050002 )
									                          , tlr.errorLogEntryId
									                          , tlr.errorMessage ) );
							}
						}
						catch (WebException exc)
						{
							// The body of the failed HTTP response is added to the results after
							// the resource-string prefix.
							using (Stream responseStream = exc.Response.GetResponseStream())
							using (StreamReader reader = new StreamReader( responseStream ))
							{
								string responseString = reader.ReadToEnd();
								results.Add( ResourceStrings.ResolveString( 1050019 )
								             + responseString );
							}
						}

						ModuleDefinitionInfo moduleDefinition = ModuleDefinitionController.GetModuleDefinitionByFriendlyName("DnnCachingProvider");

						// Admin pages are added only when the module definition exists.
						if (moduleDefinition != null)
						{
							Upgrade.AddAdminPages("DnnCachingProvider", "Caching Settings", "Icons/Sigma/Sitemap_32X32_Standard.png", "Icons/Sigma/Sitemap_32X32_Standard.png", true, moduleDefinition.ModuleDefID, "DnnCachingProvider", "Icons/Sigma/Sitemap_32X32_Standard.png", true);
						}
						break;
					default:
						break;
				}

				// This line is reached for every version whose steps did not throw, including
				// versions that did nothing.
				results.Add("Upgrade Step: Registered host info and admin pages");
			}
			catch (Exception exc)
			{
				Exceptions.LogException(exc);
				results.Add("There was an error upgrading the Zalnonor Caching Provider.");
			}

			// Runs after the try block whatever its outcome, so these upgrades happen even when
			// the steps above failed.
			results.Add("Upgrade Step: Registered module types" + new OutputCacheController().UpgradeModule(version));

			results.Add(ResourceStrings.ResolveString(1049850) + new ViewStateController().UpgradeModule( version ));

			// The collected messages are returned as one string separated by HTML line breaks.
			return string.Join("<br />", results.ToArray());
		}
		#endregion IUpgradeable Members
	}
}

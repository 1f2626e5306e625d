/*
 * Handles sign-out, returns the caller's resolved identity with its passwords blanked, and reports
 * whether multi-tenant mode is on. Logout removes the token from the shared ConnectionManager. It
 * closes the underlying connection only when no other registration for the same user, server,
 * database and WMS user remains. It then drops the token's session from the session manager for
 * that server and database.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using OpenNETCF.IoC;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Claims;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
	[AllowAnonymous]
	[TimeActionFilter]
	public class IdentityController : BaseController
	{
		[HttpGet, HttpPost, Route("api/Identity/logout")]
		public HttpResponseMessage Logout()
		{
			// The reply is 204 No Content whether or not the token was present or registered.
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
			string token = Request.GetHeader("token");
			var manager = RootWorkItem.Services.Get<ConnectionManager>();
			if (manager != null && !String.IsNullOrEmpty(token))
			{
				var connectionData = manager.UnRegister(token);
				if (connectionData != null)
				{
					// Other tokens can share this connection, so it is closed only when this
					// lookup finds no remaining registration for the same identity.
					if (manager.GetByUserName(connectionData.UserName, connectionData.ServerName, connectionData.DatabaseName, connectionData.WMSUserName) == null)
					{
						CylaLia.Base.CustomConfig.CustomConfigurationManager.RemoveCustomConfigurationReader(connectionData.Connection);
						connectionData.Connection.Disconnect();
					}
					// Session managers are looked up per server and database, e.g. server "srv"
					// and database "db" give the key "SessionManager_srv_db".
					var sessionmanager = RootWorkItem.Items.Get<SessionManager>($"SessionManager_{connectionData.ServerName}_{connectionData.DatabaseName}");
					sessionmanager.RemoveSession(token);
				}
			}
			return response;
		}

		[HttpPost, Route("api/ConfirmationUser")]
		public HttpResponseMessage ConfirmationUser(HttpRequestMessage usercred)
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			IdentityModel identity = IdentityTools.Manager.GetIdentityModel(usercred);
			// Both passwords are cleared before serialization so they are not echoed back in the
			// response body.
			identity.PasswordSAP = "";
			identity.PasswordWMS = "";
			response.Content = new ObjectContent<IdentityModel>(identity, new JsonMediaTypeFormatter());
			return response;
		}

		[HttpGet, Route("api/Identity/CheckIsMultiTenant"), AllowAnonymous]
		public bool CheckIsMultiTenant()
		{
			return CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SAPMultiTenant;
		}
	}
}

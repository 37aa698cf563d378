/*
 * Requests license access for a connection in three forms: general, user and login. Each reports
 * through onAccessGranted with an AccessTypeResult, or through onAccessDenied with the result and
 * a message supplied as a Func<string>. The general form takes a precheck flag and the other two
 * take silentAccessDenied, all defaulting to false.
 */
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using System;

namespace Proxy.Core
{
    public interface ILicenseAccessRequester
    {
        void RequestAccess(
          IConnectionData connectionData,
          Action<AccessTypeResult> onAccessGranted,
          Action<AccessTypeResult, Func<string>> onAccessDenied,
          bool precheck = false);

        void RequestUserAccess(
          IConnectionData connectionData,
          Action<AccessTypeResult> onAccessGranted,
          Action<AccessTypeResult, Func<string>> onAccessDenied,
          bool silentAccessDenied = false);

        void RequestLoginAccess(
          IConnectionData connectionData,
          Action<AccessTypeResult> onAccessGranted,
          Action<AccessTypeResult, Func<string>> onAccessDenied,
          bool silentAccessDenied = false);
    }
}

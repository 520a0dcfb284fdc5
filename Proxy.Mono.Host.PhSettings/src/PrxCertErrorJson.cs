/*
 * Converts certificate validation errors, and the encoded certificates they carry, to and from
 * System.Json objects. Serializing an error nests its certificate, when there is one, under "cert"
 * through SerializeProxyEncodedCert, and deserializing reverses this through
 * DeserializeProxyEncodedCert. Each reader starts from a newly constructed object and passes that
 * object's current values as defaults to the Get helpers. Null arguments throw
 * ArgumentNullException.
 */
using System;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.PrxCom;
using System.Json;

namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// Provides serialization methods for proxy certificates and certificate validation errors
    /// </summary>
    public static class PrxCertErrorJson
    {
        /// <summary>
        /// Deserializes proxy certificate validation error from JSON
        /// </summary>
        public static ProxyCertError DeserializeProxyCertError(JsonObject jo)
        {
            if (jo == null)
            {
                throw new ArgumentNullException("SerializeProxyCertError shouldn't be call with `null` JSON object.");
            }

            var ret = new ProxyCertError();

            if (jo.ContainsKey("cert"))
            {
                // The value is cast to JsonObject, so a "cert" key holding any other JSON type
                // throws InvalidCastException instead of being skipped.
                ret.Cert = DeserializeProxyEncodedCert((JsonObject)jo["cert"]);
            }

            ret.Error = jo.GetJsonInt("error", ret.Error);

            // Action is stored as its integer value and cast straight back to CertErrorAction, so
            // an integer with no named member keeps that numeric value.
            ret.Action = (CertErrorAction)jo.GetJsonInt("action", (int)ret.Action);

            return ret;
        }

        /// <summary>
        /// Serializes proxy certificate validation errors to JSON
        /// Throws exep, when object in source can't be serialized as correct JSON object
        /// </summary>
        public static JsonObject SerializeProxyCertError(ProxyCertError err)
        {
            if (err == null)
            {
                throw new ArgumentNullException("SerializeProxyCertError shouldn't be call with `null` error object.");
            }

            var jo = new JsonObject();

            // A null Cert is left out of the JSON rather than written as null, and reading that
            // JSON back gives the Cert that a new ProxyCertError holds.
            if (err.Cert != null)
            {
                jo.Add("cert", SerializeProxyEncodedCert(err.Cert));
            }

            jo.SetJsonInt("error", err.Error);

            jo.SetJsonInt("action", (int)err.Action);

            return jo;
        }

        /// <summary>
        /// Deserializes proxy certificate from JSON
        /// </summary>
        public static ProxyEncodedCert DeserializeProxyEncodedCert(JsonObject jo)
        {
            if (jo == null)
            {
                throw new ArgumentNullException("DeserializeProxyEncodedCert shouldn't be call with `null` JSON object.");
            }

            var ret = new ProxyEncodedCert();

            // The new object's own values are passed as defaults, e.g. a JSON object without
            // "thumbprint" is read with the default Thumbprint of ProxyEncodedCert.
            ret.Encoding = jo.GetJsonUInt("encoding", ret.Encoding);

            ret.Data = jo.GetJsonByteArray("data", ret.Data);

            ret.Thumbprint = jo.GetJsonByteArray("thumbprint", ret.Thumbprint);

            ret.Name = jo.GetJsonString("name", ret.Name);

            ret.NotBefore = jo.GetJsonDateTime("notbefore", ret.NotBefore);

            ret.NotAfter = jo.GetJsonDateTime("notafter", ret.NotAfter);

            return ret;
        }

        /// <summary>
        /// Serializes proxy certificate to JSON
        /// Throws exepction, when object in source can't be serialized as correct JSON object
        /// </summary>
        public static JsonObject SerializeProxyEncodedCert(ProxyEncodedCert cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("SerializeProxyCertError shouldn't be call with `null` certificate object.");
            }

            var jo = new JsonObject();

            // These key names match the ones DeserializeProxyEncodedCert reads, so an encoded
            // certificate round-trips field by field.
            jo.SetJsonUInt("encoding", cert.Encoding);

            jo.SetJsonByteArray("data", cert.Data);

            jo.SetJsonByteArray("thumbprint", cert.Thumbprint);

            jo.SetJsonString("name", cert.Name);

            jo.SetJsonDateTime("notbefore", cert.NotBefore);

            jo.SetJsonDateTime("notafter", cert.NotAfter);

            return jo;
        }
    }
}

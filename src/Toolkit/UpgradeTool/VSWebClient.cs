using System;
using System.Net.Http;
using System.Text;
using LitJson;

namespace Toolkit.UpgradeTool
{
    /// <summary>
    /// JSON over HTTP to the device's web server, one request per call: a POST to /rpc of
    /// {"method", "params", "session"}, answered with {"result", "params", "session"}.
    /// </summary>
    public class VSWebClient
    {
        const int TIMEOUT = 5000;

        string _strUrl;
        string _userName;
        string _password;
        // 登录后设备给出的会话
        string _session = "";

        public VSWebClient(string ip, int port, string userName, string password)
        {
            _strUrl = "http://" + ip + ":" + port + "/rpc";
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// With an empty random, the hash DeviceManager.EncryptAuthorization gives; else the
        /// device's random folded in over that hash the same way.
        /// </summary>
        public static string EncryptAuthorization(string userName, string password, string realm, string random)
        {
            string strHash = DeviceManager.DeviceManager.EncryptAuthorization(userName, password, realm);
            if (string.IsNullOrEmpty(random))
                return strHash;
            return DeviceManager.DeviceManager.EncryptAuthorization(userName, strHash, random);
        }

        /// <summary>
        /// Asks for the realm and random, answers with the hash and keeps the session.
        /// </summary>
        public bool Login(out string msg)
        {
            JsonData param = new JsonData();
            param["userName"] = _userName;
            JsonData reply = Call("session.challenge", param, "Device refused", out msg);
            if (reply == null)
                return false;
            param["password"] = EncryptAuthorization(_userName, _password, reply["params"]["realm"].ValueAsString(), reply["params"]["random"].ValueAsString());
            reply = Call("session.login", param, "Wrong password", out msg);
            if (reply == null)
                return false;
            _session = reply["session"].ValueAsString();
            return true;
        }

        /// <summary>
        /// data is the definition's value.
        /// </summary>
        public bool GetProductDefinition(string name, out JsonData data, out string msg)
        {
            JsonData param = new JsonData();
            param["name"] = name;
            JsonData reply = Call("product.getDefinition", param, "Unknown name", out msg);
            data = reply == null ? null : reply["params"]["definition"];
            return reply != null;
        }

        /// <summary>
        /// data is an object holding the parameter under its name.
        /// </summary>
        public bool GetBootParameter(string name, out JsonData data, out string msg)
        {
            JsonData param = new JsonData();
            param["name"] = name;
            JsonData reply = Call("bootParameter.get", param, "Unknown name", out msg);
            data = reply == null ? null : reply["params"];
            return reply != null;
        }

        public bool Logout(out string msg)
        {
            JsonData reply = Call("session.logout", new JsonData(), "Logout fail", out msg);
            _session = "";
            return reply != null;
        }

        /// <summary>
        /// One request. The reply, or null with msg: the device unreachable, a reply that is no
        /// JSON result, or strRefused when the result is false.
        /// </summary>
        JsonData Call(string method, JsonData param, string strRefused, out string msg)
        {
            JsonData request = new JsonData();
            request["method"] = method;
            request["params"] = param;
            request["session"] = _session;
            string strReply;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMilliseconds(TIMEOUT);
                    client.DefaultRequestHeaders.ExpectContinue = false;
                    HttpResponseMessage response = client.PostAsync(_strUrl, new StringContent(request.ToJson(), Encoding.UTF8, "application/json")).Result;
                    strReply = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (AggregateException)
            {
                msg = "Device unreachable";
                return null;
            }

            JsonData reply = null;
            try
            {
                reply = JsonMapper.ToObject(strReply);
            }
            catch (Exception)
            {
            }
            if (reply == null || reply["result"] == null || reply["result"].GetJsonType() != JsonType.Boolean)
            {
                msg = "Invalid reply";
                return null;
            }
            if (!reply["result"].ValueAsBoolean())
            {
                msg = strRefused;
                return null;
            }
            msg = "";
            return reply;
        }
    }
}

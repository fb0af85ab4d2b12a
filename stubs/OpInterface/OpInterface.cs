// Stand-in for the OmniPass engine (ZendaVo.OmniPass.OpInterface): the native Windows COM /
// biometric device service that OmniServer drives, which no registry serves and which does not
// run here. It holds only what PipeInterface.cs calls. Users, their vaults and secrets, and the
// authentication plugins come from OmniPassEngine.xml beside this assembly; a validation checks,
// after a short wait for the "device", the parameter set for the selected plugin against the
// user's secret for it, and reports through the callback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace ZendaVo.OmniPass
{
    public enum OpErrorCode
    {
        OP_SUCCESS = 0,
        OP_UNKNOWN_USER,
        OP_INVALID_TOKEN,
        OP_NOT_FOUND,
    }

    public class OpInterface
    {
        public delegate Int32 ValidateUserASyncCallBack(string TokenID, uint DevID, Int32 ErrorCode, string Msg, string MachedUserId);

        // OmniAuth Status reported through the callback
        const int AUTHSTAT_COMPLETE_SUCCESS   = 33;
        const int AUTHSTAT_COMPLETE_FAILURE   = 34;
        const int AUTHSTAT_OPERATION_CANCELED = 6;
        const int DEVICE_WAIT_MS = 300;

        class Token
        {
            public XElement User;
            public string SelectedOPUID;
            public Dictionary<string, string> Params = new Dictionary<string, string>();
            public Timer Pending;
            public ValidateUserASyncCallBack CallBack;
        }

        readonly XElement m_data;
        readonly Dictionary<string, Token> m_tokens = new Dictionary<string, Token>();

        public OpInterface()
        {
            m_data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OmniPassEngine.xml"));
        }

        public OpErrorCode LogonAsyncUser(string UserName, out string userID, out string tokenID, uint Operation)
        {
            userID = "";
            tokenID = "";
            XElement user = m_data.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), UserName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                return OpErrorCode.OP_UNKNOWN_USER;
            }
            userID = (string)user.Attribute("id");
            tokenID = Guid.NewGuid().ToString("N");
            lock (m_tokens)
            {
                m_tokens[tokenID] = new Token { User = user };
            }
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode SetActiveToken(string TokenID)
        {
            return Find(TokenID) == null ? OpErrorCode.OP_INVALID_TOKEN : OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode IsPageRemembered(string UserID, string VaultID, ref string FriendlyNames)
        {
            List<string> names = Vaults(UserID, VaultID).Select(v => (string)v.Attribute("name")).ToList();
            if (names.Count == 0)
            {
                return OpErrorCode.OP_NOT_FOUND;
            }
            FriendlyNames = string.Join("+", names);
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode GetVaultScript(string UserID, string VaultID, string FriendlyName, ref string Script)
        {
            XElement vault = Vaults(UserID, VaultID).FirstOrDefault(v => (string)v.Attribute("name") == FriendlyName);
            if (vault == null)
            {
                return OpErrorCode.OP_NOT_FOUND;
            }
            Script = vault.Value;
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode GetAuthPluginList(string TokenID, ref string Plugins)
        {
            if (Find(TokenID) == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            Plugins = string.Join(",", m_data.Elements("Plugin").Select(p => p.Attribute("opuid").Value + ":" + p.Attribute("name").Value + ":" + p.Attribute("init").Value));
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode SetSelectedPlugin(string TokenID, string OPUID)
        {
            Token token = Find(TokenID);
            if (token == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            if (Plugin(OPUID) == null)
            {
                return OpErrorCode.OP_NOT_FOUND;
            }
            token.SelectedOPUID = OPUID;
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode SetPluginParam(string TokenID, string OPUID, string Param)
        {
            Token token = Find(TokenID);
            if (token == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            lock (token)
            {
                token.Params[OPUID] = Param;
            }
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode GetPluginParam(string TokenID, string OPUID, ref string Param)
        {
            Token token = Find(TokenID);
            if (token == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            lock (token)
            {
                string value;
                if (!token.Params.TryGetValue(OPUID, out value))
                {
                    return OpErrorCode.OP_NOT_FOUND;
                }
                Param = value;
            }
            return OpErrorCode.OP_SUCCESS;
        }

        // Starts the validation with the selected plugin (the first one if none was selected);
        // the result comes through the callback once the device wait is over.
        public OpErrorCode ValidateUserASync(string TokenID, ValidateUserASyncCallBack CallBack)
        {
            Token token = Find(TokenID);
            if (token == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            lock (token)
            {
                if (token.Pending != null)
                {
                    token.Pending.Dispose();
                }
                token.CallBack = CallBack;
                token.Pending = new Timer(state => Complete(TokenID, token), null, DEVICE_WAIT_MS, Timeout.Infinite);
            }
            return OpErrorCode.OP_SUCCESS;
        }

        public OpErrorCode CancelValidateAsync(string TokenID)
        {
            Token token = Find(TokenID);
            if (token == null)
            {
                return OpErrorCode.OP_INVALID_TOKEN;
            }
            ValidateUserASyncCallBack callBack;
            uint devID;
            lock (token)
            {
                if (token.Pending == null)
                {
                    return OpErrorCode.OP_SUCCESS;
                }
                token.Pending.Dispose();
                token.Pending = null;
                callBack = token.CallBack;
                devID = DevID(SelectedOPUID(token));
            }
            callBack(TokenID, devID, AUTHSTAT_OPERATION_CANCELED, "Operation canceled", "");
            return OpErrorCode.OP_SUCCESS;
        }

        void Complete(string TokenID, Token token)
        {
            ValidateUserASyncCallBack callBack;
            uint devID;
            bool matched;
            lock (token)
            {
                if (token.Pending == null)
                {
                    return;
                }
                token.Pending.Dispose();
                token.Pending = null;
                callBack = token.CallBack;
                string opuid = SelectedOPUID(token);
                devID = DevID(opuid);
                string param;
                XElement secret = token.User.Elements("Secret").FirstOrDefault(s => (string)s.Attribute("opuid") == opuid);
                matched = secret != null && token.Params.TryGetValue(opuid, out param) && param == secret.Value;
            }
            if (matched)
            {
                callBack(TokenID, devID, AUTHSTAT_COMPLETE_SUCCESS, "Authentication succeeded", (string)token.User.Attribute("id"));
            }
            else
            {
                callBack(TokenID, devID, AUTHSTAT_COMPLETE_FAILURE, "Authentication failed", "");
            }
        }

        string SelectedOPUID(Token token)
        {
            return token.SelectedOPUID ?? m_data.Elements("Plugin").First().Attribute("opuid").Value;
        }

        static uint DevID(string OPUID)
        {
            return Convert.ToUInt32(OPUID, 16);
        }

        Token Find(string TokenID)
        {
            Token token;
            lock (m_tokens)
            {
                return m_tokens.TryGetValue(TokenID, out token) ? token : null;
            }
        }

        XElement Plugin(string OPUID)
        {
            return m_data.Elements("Plugin").FirstOrDefault(p => (string)p.Attribute("opuid") == OPUID);
        }

        IEnumerable<XElement> Vaults(string UserID, string VaultID)
        {
            return m_data.Elements("User").Where(u => (string)u.Attribute("id") == UserID)
                         .Elements("Vault").Where(v => (string)v.Attribute("id") == VaultID);
        }
    }
}

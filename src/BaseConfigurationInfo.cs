/*
 * Exposes appSettings values as read-only string properties that read configuration on first use
 * and keep the result in a private field of the instance. A missing key gives an empty string, or
 * a fixed default for the counter and timing settings. PageBaseScriptStrs joins several of these
 * values into a fragment of JavaScript variable declarations. The cache lives in each instance and
 * callers create a new instance per use, so a value is read at least once per object. A value that
 * comes back empty is read again on every access, because the check is IsNullOrEmpty rather than
 * null.
 */
using System.Configuration;
using System.Text;
namespace WeChatWeb
{
    public class BaseConfigurationInfo
    {
        /// <summary>
        /// Backing fields stay null until their property is first read; each then holds either the
        /// configured text or the fallback.
        /// </summary>
        private string _appid = null;
        private string _appsecret = null;
        private string _publicid = null;

        private string _interfaceurl = null;
        private string _registercardurl = null;
        private string _bandcardurl = null;
        private string _interfaceparkurl = null;
        private string _parkingkey = null;
        private string _interfacecrmurl = null;
        private string _token = null;
        
        /// <summary>
        /// Cached once built; it is made from the other properties, so it reflects whatever those
        /// returned at that moment.
        /// </summary>
        private string _pageBaseScriptStrs = null;

        private string _title = null;
        private string _customphone = null;
        private string _customtime = null;
        private string _counter_conpon = null;
        private string _counter_codeconpon = null;
        private string _waittotalsec = null;
        private string _reqintervalsec = null;

        public string PublicId
        {
            get {
                if (string.IsNullOrEmpty(this._publicid))
                {
                    // The key is publicid; BasePage compares this value to "1", "2" and "3" to
                    // pick a page title.
                    this._publicid =ConfigurationManager.AppSettings["publicid"] == null ? string.Empty : ConfigurationManager.AppSettings["publicid"].ToString();
                }
                return this._publicid;
            }
        }
        public string WeChatAppId
        {
            get
            {
                if (string.IsNullOrEmpty(this._appid))
                {
                    // Reads appId; the appsecret property below follows the same lazy pattern.
                    this._appid = ConfigurationManager.AppSettings["appId"] == null ? string.Empty : ConfigurationManager.AppSettings["appId"].ToString();
                }
                return this._appid;
            }
        }
        public string WeChatAppSecret
        {
            get
            {
                if (string.IsNullOrEmpty(this._appsecret))
                {
                    this._appsecret = ConfigurationManager.AppSettings["appsecret"] == null ? string.Empty : ConfigurationManager.AppSettings["appsecret"].ToString();
                }
                return this._appsecret;
            }
        }
        public string InterfaceUrl
        {
            get {
                if (string.IsNullOrEmpty(this._interfaceurl))
                {
                    this._interfaceurl = ConfigurationManager.AppSettings["interfaceUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceUrl"].ToString();
                }
                return this._interfaceurl;
            }
        }
        public string RegisterCardUrl  //定义公共属性，供外部程序调用
        {
            get
            {
                if (string.IsNullOrEmpty(this._registercardurl))
                {
                    this._registercardurl = ConfigurationManager.AppSettings["RegisterCardUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["RegisterCardUrl"].ToString();
                }
                return this._registercardurl;
            }
        }
        public string BandCardUrl  //定义公共属性，供外部程序调用
        {
            get
            {
                if (string.IsNullOrEmpty(this._bandcardurl))
                {
                    this._bandcardurl = ConfigurationManager.AppSettings["BandCardUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["BandCardUrl"].ToString();
                }
                return this._bandcardurl;
            }
        }
        public string InterfaceParkUrl
        {
            get {
                if (string.IsNullOrEmpty(this._interfaceparkurl))
                {
                    this._interfaceparkurl = ConfigurationManager.AppSettings["interfaceParkUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceParkUrl"].ToString();
                }
                return this._interfaceparkurl;
            }
        }
        public string ParkingKey
        {
            get {
                if (string.IsNullOrEmpty(this._parkingkey))
                {
                    this._parkingkey = ConfigurationManager.AppSettings["ParkingKey"] == null ? string.Empty : ConfigurationManager.AppSettings["ParkingKey"].ToString();
                }
                return this._parkingkey;
            }
        }
        public string InterfaceCRMUrl
        {
            get
            {
                if (string.IsNullOrEmpty(this._interfacecrmurl))
                {
                    this._interfacecrmurl = ConfigurationManager.AppSettings["interfaceCRMUrl"] == null ? string.Empty : ConfigurationManager.AppSettings["interfaceCRMUrl"].ToString();
                }
                return this._interfacecrmurl;
            }
        }
        public string Token
        {
            get
            {
                if (string.IsNullOrEmpty(this._token))
                {
                    // The Token property is read from the lanToken key, not from token, which
                    // CALVOLIO uses for its signature checks.
                    this._token = ConfigurationManager.AppSettings["lanToken"] == null ? string.Empty : ConfigurationManager.AppSettings["lanToken"].ToString();
                }
                return this._token;
            }
        }
      
        /// <summary>
        /// The output begins with a comma so it can follow an existing declaration. For example,
        /// appending it to var a='x' gives var a='x',publicId=2,interfaceUrl='...',...,token='...';
        /// as one statement closed by the final semicolon.
        /// </summary>
        public string PageBaseScriptStrs
        {
            get
            {
                if (string.IsNullOrEmpty(this._pageBaseScriptStrs))
                {
                    StringBuilder sbt = new StringBuilder();
                    // publicId is written without quotes, so the page script reads the configured
                    // text as a JavaScript expression (2 becomes a number); every later value is
                    // wrapped in single quotes.
                    sbt.Append(",publicId=").Append(PublicId);
                    sbt.Append(",interfaceUrl='").Append(InterfaceUrl).Append("'");
                    sbt.Append(",RegisterCardUrl='").Append(RegisterCardUrl).Append("'");
                    sbt.Append(",BandCardUrl='").Append(BandCardUrl).Append("'");
                    sbt.Append(",interfaceParkUrl='").Append(InterfaceParkUrl).Append("'");
                    sbt.Append(",ParkingKey='").Append(ParkingKey).Append("'");
                    sbt.Append(",interfaceCRMUrl='").Append(InterfaceCRMUrl).Append("'");
                    sbt.Append(",token='").Append(Token).Append("';");
                    this._pageBaseScriptStrs = sbt.ToString();
                    // Clearing the builder only empties the local buffer; ToString has already
                    // produced the cached string.
                    sbt.Clear();
                }
                return this._pageBaseScriptStrs;
            }
        }
        
        /// <summary>
        /// Title, CustomPhone and CustomTime are read by BasePage to fill page fields; a missing
        /// key leaves that page text empty.
        /// </summary>
        public string Title
        {
            get {
                if (string.IsNullOrEmpty(this._title))
                {
                    this._title = ConfigurationManager.AppSettings["title"] == null ? string.Empty : ConfigurationManager.AppSettings["title"].ToString();
                }
                return this._title;
            }
        }
        public string CustomPhone
        {
            get
            {
                if (string.IsNullOrEmpty(this._customphone))
                {
                    this._customphone = ConfigurationManager.AppSettings["CustomPhone"] == null ? string.Empty : ConfigurationManager.AppSettings["CustomPhone"].ToString();
                }
                return this._customphone;
            }
        }
        public string CustomTime
        {
            get
            {
                if (string.IsNullOrEmpty(this._customtime))
                {
                    this._customtime = ConfigurationManager.AppSettings["CustomTime"] == null ? string.Empty : ConfigurationManager.AppSettings["CustomTime"].ToString();
                }
                return this._customtime;
            }
        }
        public string CounterCoupon
        {
            get
            {
                if (string.IsNullOrEmpty(this._counter_conpon))
                {
                    // maxpoolcoupon falls back to "0" only when the key is absent; a key present
                    // with an empty value is cached as empty and read again on the next access.
                    this._counter_conpon = ConfigurationManager.AppSettings["maxpoolcoupon"] == null ? "0" : ConfigurationManager.AppSettings["maxpoolcoupon"].ToString();
                }
                return this._counter_conpon;
            }
        }
        public string CounterCodeCoupon
        {
            get
            {
                if (string.IsNullOrEmpty(this._counter_codeconpon))
                {
                    // Same pattern for maxpoolcodecp, also defaulting to "0".
                    this._counter_codeconpon = ConfigurationManager.AppSettings["maxpoolcodecp"] == null ? "0" : ConfigurationManager.AppSettings["maxpoolcodecp"].ToString();
                }
                return this._counter_codeconpon;
            }
        }
        public string WaitTotalSec
        {
            get
            {
                if (string.IsNullOrEmpty(this._waittotalsec))
                {
                    // waittotalsec defaults to "30" and reqintervalsec below to "5"; both are
                    // returned as strings, so callers must parse them.
                    this._waittotalsec = ConfigurationManager.AppSettings["waittotalsec"] == null ? "30" : ConfigurationManager.AppSettings["waittotalsec"].ToString();
                }
                return this._waittotalsec;
            }
        }
        public string ReqIntervalSec
        {
            get
            {
                if (string.IsNullOrEmpty(this._reqintervalsec))
                {
                    this._reqintervalsec = ConfigurationManager.AppSettings["reqintervalsec"] == null ? "5" : ConfigurationManager.AppSettings["reqintervalsec"].ToString();
                }
                return this._reqintervalsec;
            }
        }

    }
}

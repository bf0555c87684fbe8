// Stand-in for the "Cloud" platform library: BaseBusiness, the base of every business-logic class, and CloudContext,
// the request context the platform hands it as `self` (request values, signed-in user, connections). Sign-in is not
// rebuilt: the user comes from the settings.
using System;
using System.Threading;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public abstract class BaseBusiness
    {
        /// <summary>平台给出的请求上下文</summary>
        public CloudContext self { get; set; }
    }

    public class CloudContext
    {
        private static long lastId;

        public CloudContext(DbObject request)
        {
            Params = new CloudParamEntity(request);
        }

        public CloudParamEntity Params { get; private set; }

        /// <summary>请求参数</summary>
        public DbObject GetDbObject
        {
            get { return Params.Request; }
        }

        public string UserId
        {
            get { return Params.UserId; }
        }

        public string User_Id
        {
            get { return Params.User_Id; }
        }

        public string UserName
        {
            get { return Params.UserName; }
        }

        public DbObject SystemParams
        {
            get { return Params.SystemParams; }
        }

        public DbObject UserParams
        {
            get { return Params.UserParams; }
        }

        public DateTime GetDate
        {
            get { return DateTime.Now; }
        }

        /// <summary>新的唯一数字 id（文本）</summary>
        public string NewId
        {
            get { return NextId(); }
        }

        internal static string NextId()
        {
            long id = (long)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalMilliseconds * 10000;
            long last = Interlocked.Read(ref lastId);
            while (true)
            {
                long next = Math.Max(id, last + 1);
                long seen = Interlocked.CompareExchange(ref lastId, next, last);
                if (seen == last) return next.ToString();
                last = seen;
            }
        }

        /// <summary>临时库中一张新表的名字</summary>
        public string GetTempTable
        {
            get { return NewTempTable(); }
        }

        internal static string NewTempTable()
        {
            return ConfigHelper.GetValue("TempDatabase") + ".dbo.tmp_" + NextId();
        }

        public CloudParameter Get(string name)
        {
            return Params.Get(name);
        }

        public void CheckStringParams(string caption, string value)
        {
            CheckStringParams(caption, value, true, EnumErrorType.ParamsError);
        }

        /// <summary>必填参数为空时抛出异常（errorType：平台的错误类型）</summary>
        public void CheckStringParams(string caption, string value, bool required, EnumErrorType errorType)
        {
            if (required && string.IsNullOrEmpty(value))
            {
                throw new Exception("参数[" + caption + "]不能为空！");
            }
        }

        /// <summary>向用户显示消息并中止</summary>
        public void ShowRaiseMessage(string message)
        {
            throw new Exception(message);
        }

        public DbBase GetDbBase()
        {
            return new DbBase(ConfigHelper.GetValue("DbBase"));
        }

        public DbPower GetDbPower()
        {
            return new DbPower(ConfigHelper.GetValue("DbPower"), ConfigHelper.GetValue("PowerDatabase"));
        }

        public DbFactory GetDbTemp()
        {
            return new DbBase(ConfigHelper.GetValue("DbTemp"));
        }
    }
}

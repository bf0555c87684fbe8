// Stand-in for the "Cloud" platform library: CloudParamEntity, the request's parameters together with the signed-in
// user and the system / user parameters; CloudParameter, one request value.
using System;
using System.Globalization;

namespace Cloud.Public
{
    public class CloudParameter
    {
        public CloudParameter(string value)
        {
            Value = value ?? "";
        }

        /// <summary>参数值，未传时为空串</summary>
        public string Value { get; private set; }

        public int ToInt32()
        {
            decimal result;
            return decimal.TryParse(Value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? (int)result : 0;
        }

        public bool ToBool()
        {
            bool result;
            if (bool.TryParse(Value.Trim(), out result)) return result;
            return ToInt32() != 0;
        }
    }

    public class CloudParamEntity
    {
        public CloudParamEntity(DbObject request)
        {
            Request = request ?? new DbObject();
            SystemParams = ConfigHelper.GetObject("SystemParams");
            UserParams = ConfigHelper.GetObject("UserParams");
            UserId = ConfigHelper.GetValue("UserId");
            User_Id = ConfigHelper.GetValue("User_Id");
            UserName = ConfigHelper.GetValue("UserName");
        }

        /// <summary>请求参数</summary>
        public DbObject Request { get; private set; }

        /// <summary>登录账号（plat_user.userid），也是权限表的后缀</summary>
        public string UserId { get; private set; }

        /// <summary>plat_user.id</summary>
        public string User_Id { get; private set; }

        public string UserName { get; private set; }

        /// <summary>系统参数，如 P1005013</summary>
        public DbObject SystemParams { get; private set; }

        /// <summary>用户参数，如 P100020</summary>
        public DbObject UserParams { get; private set; }

        /// <summary>权限库名</summary>
        public string PowerDatabase
        {
            get { return ConfigHelper.GetValue("PowerDatabase"); }
        }

        public CloudParameter Get(string name)
        {
            return new CloudParameter(Request.GetString(name));
        }

        /// <summary>参数存在且不为空</summary>
        public bool CheckParameter(string name)
        {
            return !string.IsNullOrEmpty(Request.GetString(name));
        }

        /// <summary>
        /// 款式权限：返回 exists(...) 用的子查询，列 column 的款式在用户勾选的款式内
        /// </summary>
        public string GetStyle(int type, string column)
        {
            return string.Format("select 1 from {0}.dbo.power_sty{1} ps where ps.id={2} and ps.access=1 and ps.selection={3}",
                PowerDatabase, UserId, column, type);
        }
    }
}

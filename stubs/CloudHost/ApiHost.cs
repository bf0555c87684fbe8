// Stand-in for the "Cloud" platform's API server: finds the business-logic method whose [ApiAttr] carries the API
// name, builds its `self` from the request's parameters and the settings, calls it and hands back the returned
// CloudDataEntity; an exception becomes Success=false with its message, as the platform shows it to the user.
using System;
using System.Linq;
using System.Reflection;
using Cloud.Public;
using GALROLIA.Hr.BusinessLogic;
using Newtonsoft.Json.Linq;

namespace CloudHost
{
    public static class ApiHost
    {
        /// <summary>调用一个接口：apiName 为接口名，json 为请求参数（JSON 对象）</summary>
        public static CloudDataEntity Call(string apiName, string json)
        {
            MethodInfo method = typeof(BLVirtualDistributeSet).Assembly.GetTypes()
                .Where(t => typeof(BaseBusiness).IsAssignableFrom(t) && !t.IsAbstract)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                .FirstOrDefault(m => m.GetCustomAttribute<ApiAttr>() != null && m.GetCustomAttribute<ApiAttr>().Name == apiName);
            if (method == null)
            {
                return new CloudDataEntity { Success = false, MessageInfo = "未知的接口：" + apiName };
            }

            try
            {
                DbObject request = JsonHelper.ToDbObject(JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json));
                BaseBusiness business = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
                business.self = new CloudContext(request);
                return (CloudDataEntity)method.Invoke(business, null);
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return new CloudDataEntity { Success = false, MessageInfo = inner.Message };
            }
        }
    }
}

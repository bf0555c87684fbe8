// Stand-in for the "Cloud" platform's API server, the program's start:
//   CloudHost [--set key=value ...] <api name> '<json parameters>'
// prints the returned CloudDataEntity as JSON. --set changes a setting for this call, for example the signed-in user
// (--set UserId=zhang) or a system parameter (--set SystemParams.P1005013=true).
using System;
using Newtonsoft.Json;

namespace CloudHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int next = 0;
            while (next + 1 < args.Length && args[next] == "--set" && args[next + 1].Contains("="))
            {
                string setting = args[next + 1];
                Cloud.Public.ConfigHelper.Set(setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
                next += 2;
            }
            if (args.Length <= next)
            {
                Console.Error.WriteLine("usage: CloudHost [--set key=value ...] <api name> '<json parameters>'");
                return 2;
            }

            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var result = ApiHost.Call(args[next], args.Length > next + 1 ? args[next + 1] : "{}");
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            return result.Success ? 0 : 1;
        }
    }
}

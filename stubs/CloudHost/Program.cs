// Stand-in for the "Cloud" platform's API server, the program's start:
//   CloudHost <api name> '<json parameters>'
// prints the returned CloudDataEntity as JSON.
using System;
using Newtonsoft.Json;

namespace CloudHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CloudHost <api name> '<json parameters>'");
                return 2;
            }

            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var result = ApiHost.Call(args[0], args.Length > 1 ? args[1] : "{}");
            Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
            return result.Success ? 0 : 1;
        }
    }
}

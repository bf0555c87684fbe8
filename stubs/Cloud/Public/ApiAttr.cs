// Stand-in for the "Cloud" platform library: the attribute that names a module (on a class) or a web-API endpoint
// (on a method). The host finds endpoints by it.
using System;

namespace Cloud.Public
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class ApiAttr : Attribute
    {
        public ApiAttr(string name)
        {
            Name = name;
        }

        public ApiAttr(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>模块名或接口名</summary>
        public string Name { get; private set; }

        /// <summary>接口说明</summary>
        public string Description { get; private set; }
    }
}

// Stand-in for the "Cloud" platform library: the platform's enums that the files name.
namespace Cloud.Public.Entity
{
    /// <summary>平台的错误类型</summary>
    public enum EnumErrorType
    {
        ParamsError = 301
    }
}

// Stand-in for the "Cloud" platform library: CloudDataEntity, what an API method returns to the caller.
namespace Cloud.Public
{
    public class CloudDataEntity
    {
        public CloudDataEntity()
        {
            Success = true;
            MessageInfo = "";
            Data = "";
        }

        public bool Success { get; set; }

        public string MessageInfo { get; set; }

        /// <summary>返回数据（通常为 JSON 文本）</summary>
        public string Data { get; set; }

        public int RecordCount { get; set; }

        public int Tag { get; set; }
    }
}

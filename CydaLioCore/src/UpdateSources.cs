namespace CydaLio.Core
{
    /// <summary>
    /// Các nguồn cập nhật công khai: client chỉ ĐỌC file `version.json`
    /// tĩnh và file cài đặt ở mỗi địa chỉ gốc bên dưới.
    /// Thứ tự trong danh sách là thứ tự ưu tiên khi tải.</summary>
    public static class UpdateSources
    {
        /// <summary>Danh sách địa chỉ gốc — chỉ nguồn công khai, không secret/token.</summary>
        public static readonly string[] BaseUrls =
        {
            "https://dl.sample-app.example/",                                      // máy chủ tải chính
            "https://gitlab.com/sample-group/sample-app/-/raw/main/",              // GitLab
            "https://pub-BUCKET_ID.r2.dev/",                                       // R2 static CDN
            "https://github.com/sample-owner/sample-app/releases/latest/download/", // GitHub Releases
        };
    }
}

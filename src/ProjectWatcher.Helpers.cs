/*
 * Helpers for the watcher: path conversion that turns any failure or empty result into null,
 * Base64 SHA-256 of UTF-8 text, a callback that forwards to FlushPending, and a mutable cache
 * record. The Describe overloads delegate to GetCurrentHash or ConvertToText.
 */
using System;

internal sealed partial class ProjectWatcher
{
    // 将对象解析为路径文本，失败或为空时返回null
    private string ConvertToText(dynamic value)
    {
        // Exceptions from Resolve or Normalize are swallowed, so callers get null both for
        // unresolvable and for empty paths.
        try
        {
            dynamic resolved = PathResolver.Resolve(value);
            // resolved is dynamic, so this call is bound at runtime; a non-string result throws
            // here and the catch turns it into null.
            if (string.IsNullOrEmpty(resolved))
            {
                return null;
            }
            return PathResolver.Normalize(resolved);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // 计算文本内容的SHA256哈希值
    private string HashText(string content)
    {
        // Null and empty input both give an empty string rather than a digest.
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
            byte[] hashBytes = sha256.ComputeHash(bytes);
            // A 32-byte digest always encodes to 44 Base64 characters.
            return Convert.ToBase64String(hashBytes);
        }
    }

    // 从配置中读取基础延迟
    private void SetBaseDelay(ServerConfig config)
    {
        baseDelay = config.GetMonitorIntervalMs();
    }

    // 定时回调，提交待处理的变更
    private void Refresh(object state)
    {
        // state is ignored; the signature matches TimerCallback.
        FlushPending();
    }

    private string Describe()
    {
        return GetCurrentHash();
    }

    private string Describe(object value)
    {
        return ConvertToText(value);
    }

    // 缓存项
    private sealed class CacheEntry
    {
        private object payload;
        private string source;
        private string content;
        /// <summary>
        /// Holds DateTime.MinValue until SetTimestamp is called.
        /// </summary>
        private DateTime timestamp;

        public CacheEntry()
        {
        }

        public object Payload
        {
            get { return payload; }
            set { payload = value; }
        }

        public string GetSource()
        {
            return source;
        }

        public void SetSource(string value)
        {
            source = value;
        }

        public string GetContent()
        {
            return content;
        }

        public void SetContent(string value)
        {
            content = value;
        }

        public DateTime GetTimestamp()
        {
            return timestamp;
        }

        public void SetTimestamp(DateTime value)
        {
            timestamp = value;
        }
    }
}

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Remote (server) paths, which always use '/'.
    /// </summary>
    public static class PathUtil
    {
        public static string Combine(string dir, string path)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return path;
            }
            return dir.TrimEnd('/') + "/" + path.TrimStart('/');
        }
    }
}

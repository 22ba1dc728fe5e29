namespace LanleVan.Application.Common;

public static class Paging
{
    /// <summary>Rows to skip and to take for a one-based page; the size is kept within 1–200.</summary>
    public static (int Skip, int Take) Clamp(int page, int pageSize)
    {
        var size = Math.Clamp(pageSize, 1, 200);
        return ((Math.Max(1, page) - 1) * size, size);
    }
}

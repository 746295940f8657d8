/*
 * Lists two ways of holding a due time, numbered from one, so the default zero matches neither.
 */
namespace SOLRINEX.VeldaTro
{
    #region ---- Enum ----
    public enum ActivityTimeType
    {
        DueDateAsDateTime = 1,
        DueDateandDueTimeAsSeparate = 2
    }
    #endregion
}

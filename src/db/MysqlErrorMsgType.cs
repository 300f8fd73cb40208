namespace bravebex.db
{
    /// <summary>
    /// What the last statement of a Mysql instance ended in.
    /// </summary>
    public enum MysqlErrorMsgType
    {
        执行正确,
        数据库链接错误,
        Sql语句错误,
        其他错误
    }
}

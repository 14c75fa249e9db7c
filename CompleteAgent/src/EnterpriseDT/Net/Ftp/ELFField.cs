namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// The columns that a notification file in Extended Log Format can hold.
    /// </summary>
    public enum ELFField
    {
        Date,
        Time,
        DateUTC,
        TimeUTC,
        ServerName,
        ServerPort,
        Version,
        UserName,
        ClientName,
        URI,
        Path,
        Operation,
        Status,
        StatusCode,
        SubStatus,
        SubStatusCode,
        BytesOffset,
        BytesTransferred,
        TimeTaken,
    }
}

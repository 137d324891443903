namespace PhotoInsightInstaller
{
    /// <summary>
    /// A message that Messenger carries.
    /// </summary>
    public interface IMessage
    {
    }
}

namespace Brarovo.Common.Deployment.Update
{
    /// <summary>
    /// Тип компонента RMS.
    /// </summary>
    public enum RmsComponentType
    {
        /// <summary>
        /// Unknown is zero, so an unset value reads as Unknown.
        /// </summary>
        Unknown = 0x00,
        Front = 0x01,
        Office = 0x02,
        Agent = 0x03,
    }
}

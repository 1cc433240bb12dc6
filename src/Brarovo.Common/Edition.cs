namespace Brarovo.Common
{
    /// <summary>
    /// ! Класс свойств, работающих с редакциями !
    /// </summary>
    public class Edition
    {
        /// <summary>
        /// Текущая редакция
        /// </summary>
        public static BackVisualizationMode CurrentEdition = BackVisualizationMode.BRARATRO_RMS;
    }
}

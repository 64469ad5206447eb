/*
 * Holds the IWsSmtp instance that the settings wrappers read their values from.
 */
namespace ElraNia.Logic.SettingsWrappers
{
    public class SettingsWrapperBase
    {
        protected IWsSmtp _smtp;
        public SettingsWrapperBase(IWsSmtp smtp)
        {
            _smtp = smtp;
        }
    }
}

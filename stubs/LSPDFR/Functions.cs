// Stand-in for LSPDFR (LSPD First Response): only its on-duty event, raised by the RAGE Plugin Hook stand-in's `duty on|off`.
namespace LSPD_First_Response.Mod.API
{
    public delegate void OnDutyStateChangedEventHandler(bool onDuty);

    public static class Functions
    {
        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        public static bool IsHooked
        {
            get { return OnOnDutyStateChanged != null; }
        }

        public static void SetPlayerOnDuty(bool onDuty)
        {
            OnOnDutyStateChanged?.Invoke(onDuty);
        }
    }
}

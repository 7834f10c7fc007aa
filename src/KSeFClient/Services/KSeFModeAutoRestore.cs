using System;

namespace KSeFClient.Services
{
    /// <summary>
    /// Automatyczne wyłączenie trybu KSeF po nieudanym starcie + auto-reset przy następnym
    /// starcie, gdy uwierzytelnienie poszło OK.
    ///
    /// MODEL:
    ///   - Marker "wyłączyliśmy sami" to wpis [Konfiguracja] TrybKSeFWylaczonyAutomatycznie = "1".
    ///   - DisableAfterFailedAuth zawsze wyłącza tryb, a marker zapisuje tylko gdy tryb był włączony.
    ///     RestoreAfterSuccessfulAuth i OnUserChangedMode usuwają marker.
    /// </summary>
    public sealed class KSeFModeAutoRestore
    {
        public const string Section = "Konfiguracja";
        public const string ModeKey = "TrybKSeF";
        public const string MarkerKey = "TrybKSeFWylaczonyAutomatycznie";

        private readonly Func<string, string> _read;
        private readonly Action<string, string> _write;
        private readonly Action<string> _delete;

        public KSeFModeAutoRestore(Func<string, string> read, Action<string, string> write, Action<string> delete)
        {
            if (read == null) throw new ArgumentNullException("read");
            if (write == null) throw new ArgumentNullException("write");
            if (delete == null) throw new ArgumentNullException("delete");
            _read = read;
            _write = write;
            _delete = delete;
        }

        /// <summary>Czy marker "wyłączyliśmy sami" istnieje w bazie.</summary>
        public bool IsAutoDisabled
        {
            // Only the exact string "1" counts as the marker; a missing key or any other stored
            // value reads as not auto-disabled.
            get { return _read(MarkerKey) == "1"; }
        }

        /// <summary>
        /// Czy przy starcie programu wykonać uwierzytelnienie: gdy tryb jest włączony
        /// albo został wyłączony automatycznie.
        /// </summary>
        public bool ShouldAutoAuthOnStartup(bool modeIsOn)
        {
            // Authenticating while the mode is off but auto-disabled is what lets a later success
            // call RestoreAfterSuccessfulAuth and switch the mode back on.
            return modeIsOn || IsAutoDisabled;
        }

        /// <summary>
        /// Wyłącza tryb. Zwraca true gdy właśnie zapisaliśmy
        /// nowy marker (czyli tryb był wcześniej włączony). Brak zapisu markera, gdy i
        /// tak był wyłączony.
        /// </summary>
        public bool DisableAfterFailedAuth(bool modeWasOn)
        {
            // The mode is written "0" even when it was already off, so repeated failures are
            // harmless and never create a marker for a mode the user turned off.
            _write(ModeKey, "0");
            if (modeWasOn)
            {
                _write(MarkerKey, "1");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Jeśli tryb był automatycznie wyłączony i uwierzytelnienie właśnie teraz poszło
        /// OK — sprzątamy marker, a jeśli tryb dalej jest wyłączony, włączamy go z powrotem.
        /// Zwraca true gdy auto-włączyliśmy tryb w tym sprzątaniu markera.
        /// </summary>
        public bool RestoreAfterSuccessfulAuth(bool modeIsOn)
        {
            if (!IsAutoDisabled) return false;
            // The marker is deleted before the mode check, so it is cleared even when the user has
            // already switched the mode on in the meantime.
            _delete(MarkerKey);
            if (modeIsOn) return false;
            _write(ModeKey, "1");
            return true;
        }

        /// <summary>
        /// Usuwa marker po świadomej zmianie trybu przez użytkownika.
        /// Zwraca true gdy marker został usunięty.
        /// </summary>
        public bool OnUserChangedMode()
        {
            // Deleting the marker here stops a later successful sign-in from overriding the mode
            // the user chose.
            if (!IsAutoDisabled) return false;
            _delete(MarkerKey);
            return true;
        }
    }
}

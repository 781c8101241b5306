using System;
using System.Linq;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>
    /// Überall dort wo wir die Referenzen kennen müssen wir dieses
    /// Attribute setzen. Zum Beispiel Axis, Function Block ...
    /// Dieses Attribut beschreibt ein serialisierbares Objekt.
    /// Dies kommt in der Referenz Verwaltung zum Tragen.
    /// Damit wissen wir an welcher Stelle in DVProj Dateien wir nach
    /// Referenzen auf eine solches Objekt suchen müssen.
    /// Namespace und Typ treten hierbei ja als "identifier" mit auf.
    /// Die ID(GUID) wird in anderen Fällen gebraucht.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public sealed class MeasurementSerializableAttribute : Attribute
    {
        public MeasurementSerializableAttribute()
        {
        }

        public int NamedInt { get; set; }
    }
}

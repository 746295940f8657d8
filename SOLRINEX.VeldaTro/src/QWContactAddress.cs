/*
 * Declares a class pairing one QWContact field with one QWAddress field.
 */
namespace SOLRINEX.VeldaTro
{
    public class QWContactAddress
    {
        QWContact qwContact;
        QWAddress qwAddress;
        /// <summary>
        /// Sets neither field, so both keep their default values.
        /// </summary>
        public QWContactAddress() { }
    }
}

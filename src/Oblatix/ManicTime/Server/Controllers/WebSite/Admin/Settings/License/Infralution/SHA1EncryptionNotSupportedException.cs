/*
 * Defines an exception type with three constructors that pass a message and an inner exception,
 * when given, to the base Exception.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution {
    public class SHA1EncryptionNotSupportedException : Exception {
        public SHA1EncryptionNotSupportedException() {
        }

        public SHA1EncryptionNotSupportedException(string message) : base(message) {
        }

        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) {
        }
    }
}

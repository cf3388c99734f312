/*
 * Holds one biometric unit's factor type, security flags, manufacturer, model, enrollment and
 * enabled state. A unit is built either from a factor type with every other field at a default, or
 * from a platform unit schema. The schema constructor first runs the public one, then maps the
 * schema's numeric factor to a BioFactorTypes value and marks the unit enabled. Disposal only
 * suppresses finalization.
 */
using System;

namespace Biometrics
{
    public class CBiometricUnit : IDisposable
    {
        private BioFactorTypes mFactorType;

        private bool mSecureProc;

        private bool mSecureCapture;

        private string mManufacturer;

        private string mModel;

        private bool mEnrolled;

        private bool mEnabled;

        /// <summary>
        /// Starts the unit as neither enrolled nor enabled, with no secure processing or capture
        /// and both names set to "unknown".
        /// </summary>
        public CBiometricUnit(BioFactorTypes factorType)
        {
            this.mFactorType = factorType;
            this.mSecureProc = false;
            this.mSecureCapture = false;
            this.mManufacturer = "unknown";
            this.mModel = "unknown";
            this.mEnrolled = false;
            this.mEnabled = false;
        }

        /// <summary>
        /// A unit as the platform reports it.
        /// </summary>
        internal CBiometricUnit(WINBIO_UNIT_SCHEMA schema)
            : this(BioFactorTypes.FT_NOT_SET)
        {
            // Overwrites the FT_NOT_SET left by the chained constructor; for example, a schema
            // factor of 8 gives FINGERPRINT.
            setFactorType(schema.BiometricFactor);
            this.mSecureProc = schema.SecureProcessing;
            this.mManufacturer = schema.Manufacturer;
            this.mModel = schema.Model;
            this.mEnrolled = schema.Enrolled;
            // Units built from a schema are enabled, unlike units from the public constructor.
            this.mEnabled = true;
        }

        public void setEnrolled(bool flag)
        {
            this.mEnrolled = flag;
        }

        public bool isEnrolled()
        {
            return this.mEnrolled;
        }

        /// <summary>
        /// Reports secure processing only; the secure-capture flag is not consulted.
        /// </summary>
        public bool isSecure()
        {
            return this.mSecureProc;
        }

        public bool isEnabled()
        {
            return this.mEnabled;
        }

        public string toString()
        {
            return "";
        }

        public BioFactorTypes getFactorType()
        {
            return this.mFactorType;
        }

        private string getManufacturer()
        {
            return this.mManufacturer;
        }

        private string getModel()
        {
            return this.mModel;
        }

        /// <summary>
        /// Matches exact values only: 16 gives IRIS, 8 FINGERPRINT, 2 FACE and 4 VOICE. Any other
        /// value, including 0 or a combination such as 24, becomes UNKNOWN_FACTOR.
        /// </summary>
        private void setFactorType(uint type)
        {
            if (type != 16u)
            {
                if (type != 8u)
                {
                    switch (type)
                    {
                    case 2u:
                        this.mFactorType = BioFactorTypes.FACE;
                        break;
                    case 4u:
                        this.mFactorType = BioFactorTypes.VOICE;
                        break;
                    default:
                        this.mFactorType = BioFactorTypes.UNKNOWN_FACTOR;
                        break;
                    }
                }
                else
                {
                    this.mFactorType = BioFactorTypes.FINGERPRINT;
                }
            }
            else
            {
                this.mFactorType = BioFactorTypes.IRIS;
            }
        }

        /// <summary>
        /// Holds nothing to release, so it does no work; subclasses may override it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/*
 * Records whether an endpoint has a certificate and whether its expiry date had passed. A new
 * instance reads as no certificate and expired until setCertificateExpiryDate stores a date.
 */
using System;

namespace RenneNo.Core.Models
{
    public class Certificate
    {
        public bool bHasCertificate { get; internal set; }
        public DateTime certificateExpiryDate { get; private set; }
        public bool bHasExpired { get; private set; }
        public Certificate()
        {
            bHasCertificate = false;
            bHasExpired = true;
        }
        public void setCertificateExpiryDate(DateTime certificateExpiryDate)
        {
            bHasCertificate = true;
            // Expiry is judged once, against local time at the moment of this call, and
            // bHasExpired is not recomputed later as time passes.
            if (certificateExpiryDate < DateTime.Now)
            {
                bHasExpired = true;
            }
            else
            {
                bHasExpired = false;
            }
            this.certificateExpiryDate = certificateExpiryDate;
        }
    }
}

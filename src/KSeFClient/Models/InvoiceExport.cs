/*
 * Plain data classes for a KSeF invoice export, with no logic. The init result carries the export
 * reference and the AES key and IV. The polled status exposes the package once the export is done.
 * The package lists its parts with URL, HTTP method, sizes and hashes, and InvoiceFromExport holds
 * one extracted invoice XML with its file name and KSeF number. Strings default to "" and Parts to
 * an empty list, while AesKey, InitializationVector and Package start as null.
 */
using System;
using System.Collections.Generic;

namespace KSeFClient.Models
{
    /// <summary>Export started by POST /invoices/exports, with the AES key and IV kept for the download.</summary>
    public class InvoiceExportInitResult : KSeFOperationResult
    {
        public string ReferenceNumber { get; set; } = "";
        public byte[] AesKey { get; set; }
        public byte[] InitializationVector { get; set; }
    }

    public class InvoiceExportStatus
    {
        /// <summary>HTTP status, or status.code of the export.</summary>
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; } = "";
        /// <summary>Null until the export is done.</summary>
        public InvoiceExportPackage Package { get; set; }
    }

    public class InvoiceExportPackage
    {
        public int InvoiceCount { get; set; }
        public long Size { get; set; }
        public bool IsTruncated { get; set; }
        public DateTimeOffset? PermanentStorageHwmDate { get; set; }
        public DateTimeOffset? LastPermanentStorageDate { get; set; }
        /// <summary>
        /// Because of the empty-list default, a package whose Parts were never set iterates as zero
        /// parts instead of throwing; assigning null through the setter is still possible.
        /// </summary>
        public List<InvoiceExportPackagePart> Parts { get; set; } = new List<InvoiceExportPackagePart>();
    }

    public class InvoiceExportPackagePart
    {
        public int OrdinalNumber { get; set; }
        public string PartName { get; set; } = "";
        public string Method { get; set; } = "";
        public string Url { get; set; } = "";
        public long PartSize { get; set; }
        public long EncryptedPartSize { get; set; }
        public string PartHash { get; set; } = "";
        public string EncryptedPartHash { get; set; } = "";
    }

    public class InvoiceFromExport
    {
        public string FileName { get; set; } = "";
        public string XmlContent { get; set; } = "";
        public string KsefNumber { get; set; } = "";
    }
}

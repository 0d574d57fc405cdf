using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.Webkit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeltaRo;
using SQLite;

namespace SubTotal
{
    public static class DatabaseHelper
    {
        private const int DB_MIGRATION_VERSION = 2;

        static SQLiteConnection _db;
        /// <summary>
        /// Opens the connection on first access, so setting it to null closes the file and the next
        /// access reopens whatever is on disk at App.DatabasePath.
        /// </summary>
        static SQLiteConnection Db
        {
            get
            {
                if (_db == null)
                {
                    _db = new SQLiteConnection(App.DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
                    int dbVersion = _db.ExecuteScalar<int>("PRAGMA user_version");
                    // A user_version of 0 means no schema yet: tables are created, one default
                    // company is seeded, and the version jumps straight to DB_MIGRATION_VERSION,
                    // so the MigrateDb call below finds nothing to do.
                    if (dbVersion == 0) // Database is fresh
                    {
                        _db.CreateTable<Invoice>();
                        _db.CreateTable<InvoiceItem>();
                        _db.CreateTable<Company>();
                        // Seeding one company keeps App.MyCompanies non-empty, which Init relies
                        // on when it indexes into that list.
                        _db.Insert(new Company
                        {
                            Name = App.GetString("MyCompany")
                        });
                        _db.Execute($"PRAGMA user_version = {dbVersion = DB_MIGRATION_VERSION}");
                    }
                    MigrateDb(_db, dbVersion);
                }
                return _db;
            }
            set
            {
                // The old connection is disposed before it is replaced, so assigning null releases
                // the file for copying, deleting or replacing.
                _db?.Dispose();
                _db = value;
            }
        }

        /// <summary>
        /// Only version 1 is upgraded: it adds Invoices.CompanyId with default 1, so existing
        /// invoices belong to the company with ID 1. Any other version passes through unchanged.
        /// </summary>
        private static void MigrateDb(SQLiteConnection db, int dbVersion)
        {
            if (dbVersion == 1)
            {
                db.Execute("ALTER TABLE Invoices ADD COLUMN CompanyId INTEGER NOT NULL DEFAULT 1");
                db.Execute($"PRAGMA user_version = {dbVersion = DB_MIGRATION_VERSION}");
            }
        }

        /// <summary>
        /// Reopens the database, reloads all in-memory state and then clears the list filter. Init
        /// has already rebuilt the list, and it did so with the filter that was active before.
        /// </summary>
        public static void Reset()
        {
            Db = null;
            Init();
            ListManager.DisableFilter();
        }
        public static List<Invoice> AllInvoices = new List<Invoice>();

        /// <summary>
        /// Needs at least one company row. An ActiveCompanyIndex past the end of the list falls
        /// back to 0, so with 3 companies a stored index of 5 becomes 0.
        /// </summary>
        public static void Init()
        {
            App.MyCompanies = Db.Table<Company>().ToList();
            if (Settings.ActiveCompanyIndex >= App.MyCompanies.Count) Settings.ActiveCompanyIndex = 0;
            App.MyCompany = App.MyCompanies[Settings.ActiveCompanyIndex];

            // Only invoices whose CompanyId matches the active company are kept, keyed by
            // InvoiceId so items can be matched to them.
            Dictionary<int, Invoice> invoiceById = Db.Table<Invoice>().Where(x => x.CompanyId == App.MyCompany.ID).ToDictionary(x => x.InvoiceId);

            // Items are read for every company and grouped by InvoiceId. Groups with no matching
            // invoice in invoiceById belong to other companies and are skipped.
            foreach (var grouping in Db.Table<InvoiceItem>().GroupBy(x => x.InvoiceId))
            {
                if (invoiceById.TryGetValue(grouping.Key, out Invoice invoice))
                {
                    // Each item gets a back-reference to its invoice, which DeleteLineItem uses to
                    // reach the parent's Items list.
                    foreach (var item in grouping) item.Invoice = invoice;
                    invoice.Items.AddRange(grouping);
                }
            }
            AllInvoices = invoiceById.Values.ToList();
            ListManager.ReloadList();
        }

        /// <summary>
        /// Closes the connection before deleting the file, so the restarted app finds no database
        /// and the getter creates a fresh one.
        /// </summary>
        public static async Task ResetDatabaseAsync()
        {
            await SyncManager.ClearCachedAuthTokenAsync();
            Db = null;
            System.IO.File.Delete(App.DatabasePath);
            App.Restart();
        }


        /// <summary>
        /// Closing the connection first means the bytes read come from a file no connection still
        /// holds open. Afterwards the next Db access reopens it.
        /// </summary>
        public static byte[] GetCompressedDatabaseData()
        {
            Db = null;
            using (var outputMemoryStream = new System.IO.MemoryStream())
            {
                // The GZipStream is opened with leaveOpen true and disposed when this inner using
                // ends. Disposing writes the final compressed block into outputMemoryStream, which
                // stays readable for ToArray below.
                using (var dbInputMemoryStream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(App.DatabasePath)))
                using (var dbCompressionStream = new System.IO.Compression.GZipStream(outputMemoryStream, System.IO.Compression.CompressionMode.Compress, true))
                    dbInputMemoryStream.CopyTo(dbCompressionStream);

                return outputMemoryStream.ToArray();
            }
        }

        /// <summary>
        /// Decompresses an exported database into the backup path, checks its version and upgrades
        /// it, then makes it the live file. With merge, companies and invoices that exist only in
        /// the current database are first copied into it. Returns true only if merge was requested
        /// and something was copied. AllInvoices and App.MyCompanies are left as they were, and Db
        /// reopens the new file on next access.
        /// </summary>
        public static bool ApplyNewDatabase(System.IO.Stream compressedStream, bool merge = false, bool forceReplace = false)
        {
            // The stream is rewound so a stream that was already read can be passed in. leaveOpen
            // below leaves it to the caller to close.
            compressedStream.Position = 0;
            using (var ms = new System.IO.MemoryStream())
            {
                using (var decompressionStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Decompress, true))
                    decompressionStream.CopyTo(ms);
                System.IO.File.WriteAllBytes(App.DatabaseBackupPath, ms.ToArray());
                // The true argument is sqlite-net's storeDateTimeAsTicks flag.
                using (var newDb = new SQLiteConnection(App.DatabaseBackupPath, true))
                {
                    int dbVersion = newDb.ExecuteScalar<int>("PRAGMA user_version");
                    if (dbVersion > DB_MIGRATION_VERSION)
                    {
                        string msg = $"Database is not compatible (new DB: v{dbVersion}, app: v{DB_MIGRATION_VERSION}). Please update the app.";
                        throw SQLiteException.New(SQLite3.Result.SchemaChngd, msg);
                    }
                    if (dbVersion < DB_MIGRATION_VERSION)
                    {
                        MigrateDb(newDb, dbVersion);
                    }
                    if (merge)
                    {
                        var newCompanies = newDb.Table<Company>().ToList();
                        // A current company is copied over only when no company in the incoming
                        // file has the same ID. It keeps that ID in the raw INSERT below.
                        var oldCompaniesToMigrate = App.MyCompanies.Where(x => newCompanies.All(y => x.ID != y.ID)).ToList();

                        var newInvoices = newDb.Table<Invoice>().ToList();
                        // Reads invoices for all companies, not only the active one. An invoice is
                        // kept when no incoming invoice has the same InvoiceNo and CompanyId pair.
                        // So "A1" under company 1 is copied if the incoming file has "A1" only
                        // under company 2. Each kept invoice gets its items loaded here, because
                        // this query leaves Items empty.
                        var oldInvoicesToMigrate = Db.Table<Invoice>().ToList().Where(x => newInvoices.All(y => x.InvoiceNo != y.InvoiceNo || x.CompanyId != y.CompanyId)).Select(x => { x.Items.AddRange(Db.Table<InvoiceItem>().Where(y => y.InvoiceId == x.InvoiceId)); return x; }).ToList();

                        newDb.RunInTransaction(() =>
                        {
                            foreach (Company c in oldCompaniesToMigrate)
                            {
                                newDb.Execute(@"INSERT INTO Companies(ID,Name,Address,ContactInfo,PaymentInfo,Color,Logo)
                                                VALUES            (?, ?,   ?,      ?,          ?,          ?,    ?)",
                                    c.ID, c.Name, c.Address, c.ContactInfo, c.PaymentInfo, c.Color, c.Logo);
                            }
                            foreach (Invoice i in oldInvoicesToMigrate)
                            {
                                // Each item's InvoiceId is reset to i.InvoiceId as it stands after
                                // this insert, so items follow their invoice into the new file.
                                newDb.Insert(i);
                                foreach (InvoiceItem item in i.Items)
                                {
                                    item.InvoiceId = i.InvoiceId;
                                    newDb.Insert(item);
                                }
                            }
                        });
                        // When merge was requested, the result records whether anything was
                        // actually copied.
                        merge = oldInvoicesToMigrate.Count > 0 || oldCompaniesToMigrate.Count > 0;
                    }
                }
                // The live connection must be closed before its file is overwritten. If
                // File.Replace fails, a plain overwriting copy is used instead.
                Db = null;
                try
                {
                    System.IO.File.Replace(App.DatabaseBackupPath, App.DatabasePath, null);
                }
                catch
                {
                    System.IO.File.Copy(App.DatabaseBackupPath, App.DatabasePath, true);
                }
                return merge;
            }
        }


        /// <summary>
        /// Before saving, gives the invoice a fresh number from Helper.GetUniqueInvoiceNo when it
        /// is blank or already used by another loaded invoice. Only the active company's invoices
        /// are checked, because those are what AllInvoices holds. Item names left blank become
        /// "---".
        /// </summary>
        public static void SaveInvoice(Invoice invoice)
        {
            // Ensure we have an invoice number
            invoice.InvoiceNo = invoice.InvoiceNo.Trim();
            if (string.IsNullOrWhiteSpace(invoice.InvoiceNo) || AllInvoices.Any(x => invoice.InvoiceNo == x.InvoiceNo && x != invoice))
            {
                invoice.InvoiceNo = Helper.GetUniqueInvoiceNo();
                invoice.RaisePropertyChanged();
            }

            // Make sure all items have names
            foreach (var item in invoice.Items.Where(x => string.IsNullOrWhiteSpace(x.Name)))
            {
                item.Name = "---";
                item.RaisePropertyChanged();
            }

            AddUpdateInvoice(invoice);
        }

        /// <summary>
        /// Decides between update and insert from invoice.ExistsInDatabase, then updates
        /// ListManager: RearrangeInvoice for an edit, and AllInvoices plus AddInvoice for a new
        /// invoice.
        /// </summary>
        public static void AddUpdateInvoice(Invoice invoice)
        {
            // Trim shit
            invoice.BuyerAddress = invoice.BuyerAddress.Trim();
            invoice.BuyerName = invoice.BuyerName.Trim();
            foreach (var item in invoice.Items) item.Name = item.Name.Trim();

            if (invoice.ExistsInDatabase)
            {
                Db.RunInTransaction(() => // Edit invoice
                {
                    Db.Update(invoice);
                    // Items already saved are updated and new ones inserted in the same
                    // transaction as the invoice, so an edit can add lines.
                    Db.UpdateAll(invoice.Items.Where(x => x.ExistsInDatabase), true); // Edit items
                    Db.InsertAll(invoice.Items.Where(x => !x.ExistsInDatabase), true); // Add new items
                });
                ListManager.RearrangeInvoice(invoice);
            }
            else
            {
                Db.RunInTransaction(() => // Add invoice
                {
                    // The invoice is inserted first so that its InvoiceId is set before the items
                    // copy it as their foreign key.
                    Db.Insert(invoice);
                    foreach (var item in invoice.Items) item.InvoiceId = invoice.InvoiceId;
                    Db.InsertAll(invoice.Items, true); // Add items
                });
                AllInvoices.Add(invoice);
                ListManager.AddInvoice(invoice);
            }
            invoice.NotifyChanged();
        }

        /// <summary>
        /// Only the active company is written, and any other instance is ignored silently.
        /// </summary>
        public static void UpdateCompany(Company company)
        {
            if (company != App.MyCompany) return;
            company.Name = company.Name.Trim();
            company.Address = company.Address.Trim();
            company.ContactInfo = company.ContactInfo.Trim();
            company.PaymentInfo = company.PaymentInfo.Trim();
            Db.Update(company);
        }

        /// <summary>
        /// The new company is saved and added to the in-memory list, then made active through
        /// App.SetActiveCompany.
        /// </summary>
        public static void AddCompany(Company company)
        {
            Db.Insert(company);
            App.MyCompanies.Add(company);
            App.SetActiveCompany(company);
        }

        /// <summary>
        /// Items are deleted before invoices because their subquery finds them through the
        /// company's invoice rows. Afterwards the first remaining company becomes active, so at
        /// least one must remain.
        /// </summary>
        private static void DeleteCompany(Company company)
        {
            Db.RunInTransaction(() =>
            {
                Db.Execute("DELETE FROM Companies WHERE ID = ?", company.ID);
                Db.Execute("DELETE FROM InvoiceItems WHERE InvoiceId IN (SELECT InvoiceId FROM Invoices WHERE CompanyId = ?)", company.ID);
                Db.Execute("DELETE FROM Invoices WHERE CompanyId = ?", company.ID);
            });
            App.MyCompanies.Remove(company);
            App.SetActiveCompany(App.MyCompanies[0]);
        }

        /// <summary>
        /// Nothing happens until the user confirms. Then the invoice is taken out of AllInvoices
        /// and the list before its row and items are deleted.
        /// </summary>
        public static void TryDeleteInvoice(Invoice invoice, Action callback = null)
        {
            if (invoice == null) return;
            Helper.ConfirmDelete(App.GetString("DeleteInvoiceConfirmation"), () =>
            {
                AllInvoices.Remove(invoice);
                ListManager.RemoveInvoice(invoice);
                Db.RunInTransaction(() =>
                {
                    Db.Delete(invoice);
                    Db.Execute("DELETE FROM InvoiceItems WHERE InvoiceId = ?", invoice.InvoiceId);
                });
                callback?.Invoke();
            });
        }

        /// <summary>
        /// The second confirmation shows when AllInvoices is non-empty. That is the active
        /// company's invoice list, whichever company is passed in.
        /// </summary>
        public static void TryDeleteCompany(Company company, Action callback)
        {
            if (company == null) return;
            Helper.ConfirmDelete(App.GetString("DeleteCompanyConfirmation"), () =>
            {
                if (AllInvoices.Count > 0)
                {
                    Helper.ConfirmDelete(App.GetString("DeleteCompanyAlertBody"), () =>
                    {
                        DeleteCompany(company);
                        callback?.Invoke();
                    });
                    return;
                }
                DeleteCompany(company);
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Rows that were never saved are only removed from the parent's Items, and the remaining
        /// items are then passed to Helper.EnsureLineItemOrder.
        /// </summary>
        public static void DeleteLineItem(InvoiceItem item)
        {
            if (item.ExistsInDatabase)
            {
                Db.Delete(item);
            }
            item.Invoice.Items.Remove(item);
            Helper.EnsureLineItemOrder(item.Invoice.Items);
        }
    }
}

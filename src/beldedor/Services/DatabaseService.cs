/*
 * Gives the terminal one synchronous gateway to its SQLite store. Each public method takes one
 * lock, opens a fresh dependency-injection scope, resolves the terminal repositories, calls one or
 * a few of them and maps the returned entities into view-model types. The service either borrows
 * the host's scope factory or, given a database path, builds and initializes its own service
 * provider and releases it on Dispose. Users, recipes, products, reagent lots, test records,
 * analysis and concentration results, calibration, license usage and the sync and telemetry queues
 * all go through WithRepos, so no two operations on one instance overlap. The static Map methods
 * at the end convert stored 0/1 integers and nullable strings into the models' booleans and
 * empty-string defaults, and back.
 */
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using BeldeDor.Data.Terminal;
using BeldeDor.Data.Terminal.Repositories;
using BeldeDor.Data.Terminal.Security;
using te = BeldeDor.Data.Terminal.Entities;
using System.Linq;
using System.Text.Json;
using System;
using beldedor.Models;
using beldedor.Interfaces;

namespace beldedor.Services
{
    /// <summary>
    /// Every public member funnels through WithRepos. Dispose only has work to do when the path
    /// constructor built a provider, and calling it otherwise does nothing.
    /// </summary>
    public class DatabaseService : IDatabaseService, IDisposable
    {
        /// <summary>
        /// Source of the per-operation scopes, either supplied by the host or taken from the owned
        /// provider once initialization has finished.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Non-null only after the path constructor. Disposing it also disposes the disposable
        /// singletons that provider created.
        /// </summary>
        private readonly ServiceProvider? _ownedProvider;
        // DbContext is scoped per operation; SQLite is single-writer, so serialize access.
        private readonly object _dbLock = new object();

        /// <summary>
        /// Holds the nine repositories resolved from one scope, so every call inside a single
        /// WithRepos action uses that scope's services. It is built anew for each operation and
        /// must not be kept after the action returns, because the scope is disposed then.
        /// </summary>
        private sealed class Repos
        {
            public IUserRepository Users { get; }
            public IRecipeRepository Recipes { get; }
            public ITestRecordRepository Records { get; }
            public IProductRepository Products { get; }
            public ILicenseRepository Licenses { get; }
            public ICalibrationRepository Calibrations { get; }
            public IOperationalRepository Operational { get; }
            public DeviceBindingCacheRepository DeviceBinding { get; }
            public ReagentLotCacheRepository ReagentLots { get; }

            /// <summary>
            /// Every repository is resolved eagerly with GetRequiredService. A missing registration
            /// therefore throws InvalidOperationException on every operation, not only on the ones
            /// that use that repository.
            /// </summary>
            public Repos(IServiceProvider sp)
            {
                Users = sp.GetRequiredService<IUserRepository>();
                Recipes = sp.GetRequiredService<IRecipeRepository>();
                Records = sp.GetRequiredService<ITestRecordRepository>();
                Products = sp.GetRequiredService<IProductRepository>();
                Licenses = sp.GetRequiredService<ILicenseRepository>();
                Calibrations = sp.GetRequiredService<ICalibrationRepository>();
                Operational = sp.GetRequiredService<IOperationalRepository>();
                DeviceBinding = sp.GetRequiredService<DeviceBindingCacheRepository>();
                ReagentLots = sp.GetRequiredService<ReagentLotCacheRepository>();
            }
        }

        /// <summary>Reuses the parent DI scope's repositories. No secondary provider
        /// is owned, so Dispose has nothing to release — the host owns the lifetime.</summary>
        public DatabaseService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
            _ownedProvider = null;
        }

        /// <summary>
        /// Standalone setup for a given SQLite file path. It ensures the folder exists, registers
        /// the terminal data layer and repositories in a private container, and finishes
        /// initialization before any operation can run.
        /// </summary>
        public DatabaseService(string dbPath)
        {
            var dir = Path.GetDirectoryName(dbPath);
            // A bare file name has no directory part, so GetDirectoryName returns an empty string
            // and no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var services = new ServiceCollection();
            services.AddTerminalData(dbPath);
            services.AddTerminalRepositories();
            // Registers this same instance as IDatabaseService, so services from the private
            // provider that depend on it receive this object rather than a second one. The
            // provider does not dispose instances registered this way.
            services.AddSingleton<IDatabaseService>(this);
            var provider = services.BuildServiceProvider();
            _ownedProvider = provider;
            // The initializer is resolved inside a short-lived scope and its InitializeAsync is
            // blocked on with GetAwaiter().GetResult(). The constructor therefore returns only
            // after initialization completes, and any exception from it surfaces unwrapped rather
            // than as an AggregateException.
            using (var scope = provider.CreateScope())
                scope.ServiceProvider.GetRequiredService<TerminalDataInitializer>()
                    .InitializeAsync(dbPath).GetAwaiter().GetResult();
            // Taken only after initialization, so every later WithRepos scope comes from the
            // already initialized provider.
            _scopeFactory = provider.GetRequiredService<IServiceScopeFactory>();
        }

        public void Dispose()
        {
            // Once the owned provider is disposed, a later WithRepos call would try to create a
            // scope on it and throw ObjectDisposedException.
            _ownedProvider?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>One short-lived scope per operation, mapped into the view models.</summary>
        private T WithRepos<T>(Func<Repos, T> action)
        {
            // The lock is held for the whole action: scope creation, repository resolution, the
            // repository calls and any mapping inside the lambda. A slow call therefore blocks
            // every other database call on this instance. Monitor locks are reentrant, so a nested
            // WithRepos on the same thread does not deadlock but opens a second scope.
            lock (_dbLock)
            {
                // The using declaration disposes the scope when the action returns, still inside
                // the lock, so scoped services do not outlive the operation. Results must
                // therefore be fully materialized before returning, which is what the ToList calls
                // do.
                using var scope = _scopeFactory.CreateScope();
                return action(new Repos(scope.ServiceProvider));
            }
        }

        /// <summary>
        /// Adapts void actions to the generic overload by returning null, so both shapes share the
        /// same lock and scope handling.
        /// </summary>
        private void WithRepos(Action<Repos> action) => WithRepos<object?>(r => { action(r); return null; });

        // ===== Users =====

        public User? VerifyUser(string username, string password)
        {
            // Returns null for an unknown user, an inactive one (IsActive other than 1) or a wrong
            // password, and writes nothing in those cases. On success, a stored hash that IsBCrypt
            // rejects is replaced by a fresh Hash of the given password, with MustChangePassword
            // set to 1. The change is applied both in the database and on the loaded entity, so
            // MapUser reports the new state. The last-login stamp is then updated on every
            // successful login.
            return WithRepos(r =>
            {
                var u = r.Users.FindForLogin(username);
                if (u is null || u.IsActive != 1) return (User?)null;
                if (!PasswordHasher.Verify(password, u.PasswordHash)) return null;
                if (!PasswordHasher.IsBCrypt(u.PasswordHash))
                {
                    var newHash = PasswordHasher.Hash(password);
                    r.Users.UpdateHashAndMustChange(u.Id, newHash, 1);
                    u.PasswordHash = newHash;
                    u.MustChangePassword = 1;
                }
                r.Users.TouchLastLogin(u.Id);
                return MapUser(u);
            });
        }

        public bool CreateUser(string username, string password, string role, string fullName)
        {
            // Returns false when ExistsUsername already finds the name. Otherwise the password is
            // hashed and the user is stored as active with the role string exactly as given. A
            // DbUpdateException from the insert is also turned into false instead of escaping.
            return WithRepos(r =>
            {
                if (r.Users.ExistsUsername(username)) return false;
                try
                {
                    r.Users.Add(new te.User
                    {
                        Username = username,
                        PasswordHash = PasswordHasher.Hash(password),
                        Role = role,
                        FullName = fullName,
                        IsActive = 1
                    });
                    return true;
                }
                catch (DbUpdateException)
                {
                    return false;
                }
            });
        }

        public List<User> GetUsers()
        {
            // Sorted by Id in memory after ListAll, so the order does not depend on how the
            // repository lists users.
            return WithRepos(r => r.Users.ListAll().OrderBy(u => u.Id).Select(MapUser).ToList());
        }

        public bool DeleteUser(int userId)
        {
            return WithRepos(r =>
            {
                // Refuses when the user is missing or its role equals "admin" by an exact,
                // case-sensitive comparison. Otherwise the result of DeleteById is returned.
                var target = r.Users.ListAll().FirstOrDefault(x => x.Id == userId);
                if (target is null || target.Role == "admin") return false;
                return r.Users.DeleteById(userId);
            });
        }

        public bool VerifyPassword(int userId, string password)
        {
            return WithRepos(r =>
            {
                var u = r.Users.FindById(userId);
                // Yields false rather than throwing for an unknown or inactive user, so a
                // deactivated account fails even with the right password.
                return u is not null && u.IsActive == 1 && PasswordHasher.Verify(password, u.PasswordHash);
            });
        }

        public bool ChangePassword(int userId, string oldPassword, string newPassword)
        {
            return WithRepos(r =>
            {
                // The checks run in order: the user must exist and be active, the old password
                // must verify, and the new password must be non-empty and differ from the old one.
                // Success stores the new hash and clears MustChangePassword to 0, the flag that
                // VerifyUser and ResetPassword set to 1.
                var u = r.Users.FindById(userId);
                if (u is null || u.IsActive != 1) return false;
                if (!PasswordHasher.Verify(oldPassword, u.PasswordHash)) return false;
                if (string.IsNullOrEmpty(newPassword) || oldPassword == newPassword) return false;
                r.Users.UpdateHashAndMustChange(userId, PasswordHasher.Hash(newPassword), 0);
                return true;
            });
        }

        public bool ResetPassword(int userId, string newPassword)
        {
            return WithRepos(r =>
            {
                // Unlike ChangePassword, no old password is needed and the new one may equal the
                // current one. MustChangePassword is set to 1 alongside the new hash.
                if (string.IsNullOrEmpty(newPassword)) return false;
                var u = r.Users.FindById(userId);
                if (u is null || u.IsActive != 1) return false;
                r.Users.UpdateHashAndMustChange(userId, PasswordHasher.Hash(newPassword), 1);
                return true;
            });
        }

        // ===== Recipes =====

        public List<Recipe> GetRecipes()
        {
            // MapRecipe rebuilds each recipe's Steps from its stored JSON, so one malformed
            // RecipeData makes the whole call throw JsonException.
            return WithRepos(r => r.Recipes.ListAll().Select(MapRecipe).ToList());
        }

        public bool SaveRecipe(Recipe recipe)
        {
            return WithRepos(r =>
            {
                try
                {
                    // Steps are serialized into RecipeData on the caller's own Recipe object
                    // before mapping, so that object keeps the new RecipeData even if the save
                    // then fails. Only DbUpdateException becomes false; other exceptions
                    // propagate.
                    recipe.RecipeData = JsonSerializer.Serialize(recipe.Steps);
                    r.Recipes.Save(MapRecipeEntity(recipe));
                    return true;
                }
                catch (DbUpdateException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Deletes by the string RecipeId, not by the integer Id, and returns the repository's
        /// result unchanged.
        /// </summary>
        public bool DeleteRecipe(string recipeId) =>
            WithRepos(r => r.Recipes.DeleteByRecipeId(recipeId));


        // ===== Cached Products =====

        public void UpsertProduct(CachedProduct product) =>
            WithRepos(r => r.Products.Upsert(MapProductEntity(product)));

        public List<CachedProduct> GetCachedProducts() =>
            WithRepos(r => r.Products.ListAll().Select(MapProduct).ToList());

        public CachedProduct? GetCachedProduct(int productId)
        {
            // The explicit CachedProduct? type argument lets the lambda return either null for a
            // missing row or a mapped product.
            return WithRepos<CachedProduct?>(r =>
            {
                var p = r.Products.FindById(productId);
                return p is null ? null : MapProduct(p);
            });
        }

        /// <summary>
        /// MapDeviceBindingEntity stamps UpdatedAt with the current UTC time at mapping, so every
        /// upsert refreshes it regardless of what the DeviceBindingInfo holds.
        /// </summary>
        public void UpsertDeviceBinding(DeviceBindingInfo binding) =>
            WithRepos(r => r.DeviceBinding.Upsert(MapDeviceBindingEntity(binding)));

        public DeviceBindingInfo? GetDeviceBinding()
        {
            return WithRepos<DeviceBindingInfo?>(r =>
            {
                // Get takes no key; a null result is returned to the caller as null.
                var b = r.DeviceBinding.Get();
                return b is null ? null : MapDeviceBinding(b);
            });
        }

        // ===== Reagent lot cache =====

        public te.ReagentLotCacheEntity? GetReagentLot(string productKey, string lotNo) =>
            WithRepos(r => r.ReagentLots.Get(productKey, lotNo));

        /// <summary>
        /// The reagent lot methods pass repository entities in and out unchanged, with no
        /// view-model mapping, so callers work with te.ReagentLotCacheEntity directly.
        /// </summary>
        public void UpsertReagentLot(te.ReagentLotCacheEntity entity) =>
            WithRepos(r => r.ReagentLots.Upsert(entity));

        public int IncrementReagentLotOfflineUses(string productKey, string lotNo) =>
            WithRepos(r => r.ReagentLots.IncrementOfflineUses(productKey, lotNo));

        public void ResetReagentLotOffline(string productKey, string lotNo) =>
            WithRepos(r => r.ReagentLots.ResetOffline(productKey, lotNo));

        public List<te.ReagentLotCacheEntity> ListReagentLotsByProduct(string productKey) =>
            WithRepos(r => r.ReagentLots.ListByProduct(productKey));

        public List<te.ReagentLotCacheEntity> ListAllReagentLots() =>
            WithRepos(r => r.ReagentLots.ListAll());

        public void MarkReagentLotRecalled(int lotId) =>
            WithRepos(r => r.ReagentLots.MarkRecalled(lotId));

        // ===== Test Records =====

        public int CreateTestRecord(int userId, string sampleId, int productId, string productKey,
            int producerTenantId, string producerName, int productVersionSeq,
            string calibrationVersion, string recipeId = "", string? lotNo = null) =>
            WithRepos(r => r.Records.CreateTestRecord(userId, sampleId, productId, productKey,
                producerTenantId, producerName, productVersionSeq, calibrationVersion,
                recipeId ?? "", lotNo));

        /// <summary>
        /// The file size is read from disk with FileInfo.Length before the row is written, so the
        /// file must already exist at filePath. A missing file throws FileNotFoundException and no
        /// image row is added. The read happens while the database lock is held.
        /// </summary>
        public void AddImage(int recordId, string filename, string filePath, string imageType, int stepNumber) =>
            WithRepos(r =>
            {
                long fileSize = new FileInfo(filePath).Length;
                r.Records.AddImage(recordId, filename, filePath, imageType, stepNumber, fileSize);
            });

        /// <summary>
        /// The status enum is converted to its stored form by ToDbValue before reaching the
        /// repository; errorKey may be null.
        /// </summary>
        public void CompleteTestRecord(int recordId, TestCompletionStatus status, string? errorKey = null) =>
            WithRepos(r => r.Records.CompleteTestRecord(recordId, status.ToDbValue(), errorKey));

        public void UpdateReaderFields(int recordId, string readerId, long? readerCounter,
            string imageHash, long? seqNonce, string readerSig) =>
            WithRepos(r => r.Records.UpdateReaderFields(recordId, readerId, readerCounter,
                imageHash, seqNonce, readerSig));

        public void UpdateDetectionId(int recordId, string detectionId) =>
            WithRepos(r => r.Records.UpdateDetectionId(recordId, detectionId));

        public void UpdateLotNo(int recordId, string lotNo) =>
            WithRepos(r => r.Records.UpdateLotNo(recordId, lotNo));

        public void SetRecordBarcode(int recordId, string barcode) =>
            WithRepos(r => r.Records.UpdateBarcode(recordId, barcode));

        public TestRecord? FindCompletedRecordByBarcodeToday(string barcode)
        {
            return WithRepos<TestRecord?>(r =>
            {
                // Passes the local DateTime.Now as the reference moment, so "today" follows the
                // terminal's local clock and time zone rather than UTC.
                var e = r.Records.FindFirstCompletedByBarcodeToday(barcode, DateTime.Now);
                return e is null ? null : MapTestRecord(e);
            });
        }

        public void UpdateReportSnapshot(int recordId, string? species, string? petName, string? petDescription,
            string? hospitalName, string? doctorName, string? phoneNumber) =>
            WithRepos(r => r.Records.UpdateReportSnapshot(recordId, species, petName, petDescription,
                hospitalName, doctorName, phoneNumber));

        public List<int> FindCompletedRecordIdsWithoutUsageLog() =>
            WithRepos(r => r.Records.FindCompletedRecordIdsWithoutUsageLog());

        /// <summary>Backfill candidates enriched with operator name.</summary>
        public List<TestRecord> ListCompletedRecordsWithoutUsageLog()
        {
            return WithRepos(r =>
            {
                // Each row pairs a record entity with its operator name. MapTestRecord does not
                // set that name, so it is assigned afterwards. HasAnalysis is not filled in this
                // list.
                var rows = r.Records.ListCompletedWithoutUsageLogWithOperator();
                var list = new List<TestRecord>(rows.Count);
                foreach (var (e, opName) in rows)
                {
                    var rec = MapTestRecord(e);
                    rec.OperatorName = opName;
                    list.Add(rec);
                }
                return list;
            });
        }

        public TestRecord? GetTestRecord(int recordId)
        {
            return WithRepos<TestRecord?>(r =>
            {
                var e = r.Records.FindTestRecord(recordId);
                if (e is null) return null;
                var rec = MapTestRecord(e);
                // HasAnalysis comes from a second query in the same scope and lock hold.
                rec.HasAnalysis = r.Records.HasAnalysisResult(e.Id);
                return rec;
            });
        }

        /// <summary>
        /// The stored flag reads back through MapTestRecord as UploadAbandoned, which treats any
        /// nonzero value as true.
        /// </summary>
        public bool MarkUploadAbandoned(int recordId) =>
            WithRepos(r => r.Records.MarkUploadAbandoned(recordId));

        public List<TestRecord> GetTestRecords(int limit = 50)
        {
            return WithRepos(r =>
            {
                // With limit 50 this runs one list query plus up to 50 HasAnalysisResult calls,
                // all within one lock hold. The list keeps the order that ListRecentWithOperator
                // returns.
                var rows = r.Records.ListRecentWithOperator(limit);
                var list = new List<TestRecord>(rows.Count);
                foreach (var (e, opName) in rows)
                {
                    var rec = MapTestRecord(e);
                    rec.OperatorName = opName;
                    rec.HasAnalysis = r.Records.HasAnalysisResult(e.Id);
                    list.Add(rec);
                }
                return list;
            });
        }

        // ===== Device Cache =====

        public void SaveDevice(string deviceName, string ipAddress, int port) =>
            WithRepos(r => r.Operational.SaveDevice(deviceName, ipAddress, port));

        /// <summary>
        /// limit defaults to 5 and is passed to the repository unchanged.
        /// </summary>
        public List<DiscoveredDevice> GetRecentDevices(int limit = 5) =>
            WithRepos(r => r.Operational.ListRecentDevices(limit).Select(MapDevice).ToList());

        // ===== Config =====

        public string? GetConfig(string key) => WithRepos(r => r.Operational.GetConfig(key));
        /// <summary>
        /// Keys and values are plain strings, and GetConfig can return null.
        /// </summary>
        public void SetConfig(string key, string value) => WithRepos(r => r.Operational.SetConfig(key, value));

        // ===== Sync Queue =====

        public void EnqueueSync(int recordId, string action) => WithRepos(r => r.Operational.EnqueueSync(recordId, action));

        public List<int> ListUnsyncedTerminalRecordIds() =>
            WithRepos(r => r.Operational.ListUnsyncedTerminalRecordIds());

        public bool EnsureSyncEnqueued(int recordId, string action, bool reviveDead) =>
            WithRepos(r => r.Operational.EnsureSyncEnqueued(recordId, action, reviveDead));

        public List<(int QueueId, int Id, string SyncType)> GetPendingSyncItems()
        {
            // Renames the repository's (queue id, record id, action) to QueueId, Id and SyncType.
            return WithRepos(r => r.Operational.ListPendingSync()
                .Select(x => (x.Item1, x.Item2, x.Item3)).ToList());
        }

        /// <summary>
        /// Queue operations are addressed by the queue id, the first tuple element from
        /// GetPendingSyncItems, not by the record id.
        /// </summary>
        public void UpdateSyncStatus(int queueId, string status) =>
            WithRepos(r => r.Operational.UpdateSyncStatus(queueId, status));

        public void RemoveSyncItem(int queueId) => WithRepos(r => r.Operational.RemoveSync(queueId));

        // ===== Images =====

        public List<ImageRecord> GetExpiredImages(int keepRecords, int keepDays) =>
            WithRepos(r => r.Records.ListExpiredImages(keepRecords, keepDays).Select(MapImage).ToList());

        /// <summary>
        /// Passed straight through. MapImage later exposes the stored Synced flag as true only when
        /// it equals 1.
        /// </summary>
        public void MarkImageSynced(int imageId, string cloudUrl) => WithRepos(r => r.Records.MarkImageSynced(imageId, cloudUrl));

        public void MarkRecordSynced(int recordId, string cloudId) => WithRepos(r => r.Records.MarkRecordSynced(recordId, cloudId));

        public List<ImageRecord> GetImagesForRecord(int recordId) =>
            WithRepos(r => r.Records.ListImagesForRecord(recordId).Select(MapImage).ToList());

        // ===== Analysis Results =====

        public void SaveAnalysisResult(int recordId, string imagePath, AnalysisResult result) =>
            WithRepos(r => r.Records.SaveAnalysisResult(recordId, imagePath, result.NumDotsDetected,
                JsonSerializer.Serialize(result.Dots), result.ProcessingTimeMs,
                result.Success != false ? 1 : 0, result.Error));

        public AnalysisResult? GetAnalysisResult(int recordId)
        {
            return WithRepos<AnalysisResult?>(r =>
            {
                // Only the latest analysis is read. A null or empty DotsJson is parsed as "[]",
                // and a JSON literal null also falls back to an empty list, so Dots is never null.
                // Malformed JSON throws JsonException. Success is true only for a stored 1, and
                // TestRecordId comes from the argument rather than the row.
                var a = r.Records.GetLatestAnalysis(recordId);
                if (a is null) return null;
                var dots = JsonSerializer.Deserialize<List<DotResult>>(
                               string.IsNullOrEmpty(a.DotsJson) ? "[]" : a.DotsJson) ?? new List<DotResult>();
                return new AnalysisResult
                {
                    ImageFilePath = a.ImagePath,
                    NumDotsDetected = a.NumDotsDetected,
                    Dots = dots,
                    ProcessingTimeMs = a.ProcessingTimeMs,
                    Success = a.Success == 1,
                    Error = a.ErrorMessage,
                    AnalyzedAt = a.AnalyzedAt,
                    TestRecordId = recordId
                };
            });
        }

        public bool HasAnalysisResult(int recordId) =>
            WithRepos(r => r.Records.HasAnalysisResult(recordId));

        // ===== Concentration Results =====

        public void SaveConcentrationResult(int recordId, ConcentrationResult result) =>
            WithRepos(r => r.Records.AddConcentrationResults(recordId, new[]
            {
                new te.ConcentrationResultEntity
                {
                    // The single result is wrapped in a one-element array for the batch
                    // AddConcentrationResults call. A null or empty Unit is stored as ng/mL, the
                    // same default MapConcentration applies on read. IsAbnormal is stored as 1
                    // unless it equals false.
                    DotIndex = result.DotIndex,
                    GridRow = result.GridRow,
                    GridCol = result.GridCol,
                    SignalValue = result.Signal,
                    Concentration = result.Concentration,
                    ConcentrationUnit = string.IsNullOrEmpty(result.Unit) ? "ng/mL" : result.Unit,
                    IsAbnormal = result.IsAbnormal != false ? 1 : 0,
                    Algorithm = result.Algorithm
                }
            }));

        public List<ConcentrationResult> GetConcentrationResults(int recordId)
        {
            // Sorted by Id in memory so results come back in a fixed order.
            return WithRepos(r => r.Records.ListConcentrationResults(recordId)
                .OrderBy(c => c.Id).Select(MapConcentration).ToList());
        }

        public Dictionary<int, List<ConcentrationResult>> ListConcentrationResults(int[] recordIds)
        {
            // One batch query covers all requested ids, and each record's list is sorted by Id as
            // in GetConcentrationResults. Which record ids appear as keys is decided by the
            // repository's batch query.
            return WithRepos(r => r.Records.ListConcentrationResults(recordIds)
                .ToDictionary(kv => kv.Key,
                              kv => kv.Value.OrderBy(c => c.Id).Select(MapConcentration).ToList()));
        }

        // ===== Calibration Profiles =====

        public void SaveCalibrationProfile(string productKey, string ovcalJson, string algorithm,
            string? calibrationId = null, int? versionSeq = null, string? producerName = null, int? producerId = null) =>
            WithRepos(r => r.Calibrations.SaveProfile(productKey, ovcalJson, algorithm,
                calibrationId, versionSeq, producerName, producerId));

        /// <summary>Stored .ovcal JSON for the product, or null.</summary>
        public string? GetCalibrationProfileJson(string productKey) =>
            WithRepos(r => r.Calibrations.GetProfileJson(productKey));

        /// <summary>
        /// The calibration and product version sequences are read from separate repositories under
        /// the same product key, so they are tracked independently.
        /// </summary>
        public int? GetCalibrationVersionSeq(string productKey) =>
            WithRepos(r => r.Calibrations.GetVersionSeq(productKey));

        // ===== Product snapshot version =====

        public int? GetProductVersionSeq(string productKey) =>
            WithRepos(r => r.Products.GetVersionSeq(productKey));

        // ===== License info =====

        public LicenseInfo? GetLicenseInfo()
        {
            // A null entity from the repository is returned as null instead of being mapped.
            return WithRepos<LicenseInfo?>(r =>
            {
                var info = r.Licenses.GetLicenseInfo();
                return info is null ? null : MapLicenseInfo(info);
            });
        }

        public void UpsertLicenseInfo(LicenseInfo info) =>
            WithRepos(r => r.Licenses.UpsertLicenseInfo(MapLicenseInfoEntity(info)));

        /// <summary>
        /// prevHash and ownHash are stored exactly as passed. Nothing in this method computes or
        /// checks them.
        /// </summary>
        public void AddUsageLog(int? testRecordId, string idempotencyKey, int balanceBefore,
            int balanceAfter, bool wasOffline, string consumedAt, string prevHash, string ownHash)
        {
            WithRepos(r => r.Licenses.AddUsageLog(testRecordId, idempotencyKey, balanceBefore,
                balanceAfter, wasOffline, consumedAt, prevHash, ownHash));
        }

        public List<UsageLogEntry> GetUnsyncedUsageLogs() =>
            WithRepos(r => r.Licenses.ListUnsynced().Select(MapUsageLog).ToList());

        public void MarkUsageLogsSynced(IEnumerable<int> ids)
        {
            // A null ids sequence is replaced by an empty array, so the repository never receives
            // null.
            WithRepos(r => r.Licenses.MarkSynced(ids ?? Array.Empty<int>()));
        }

        public string? GetLastOwnHash() => WithRepos(r => r.Licenses.GetLastOwnHash());

        public bool HasUsageLogWithNullTestRecordId() => WithRepos(r => r.Licenses.HasUsageLogWithNullTestRecordId());

        /// <summary>
        /// All checks and writes are delegated to the repository in one call under the database
        /// lock. The tuple is returned as the repository builds it: whether a use was deducted, the
        /// balance before and after, and a last own hash.
        /// </summary>
        public (bool deducted, int balanceBefore, int balanceAfter, string? lastOwnHash) DeductUse(
            int? testRecordId, string idempotencyKey, bool wasOffline, string consumedAt,
            int expectedConsumedBefore, string newLastKnownGoodUtc, string deviceSerial, string newHmac) =>
            WithRepos(r => r.Licenses.DeductUse(testRecordId, idempotencyKey, wasOffline, consumedAt,
                expectedConsumedBefore, newLastKnownGoodUtc, deviceSerial, newHmac));

        // ===== Telemetry queue =====

        public void EnqueueTelemetry(te.TelemetryEventEntity e) => WithRepos(r => r.Operational.EnqueueTelemetry(e));

        /// <summary>
        /// batchSize is passed unchanged, and the entities come back unmapped.
        /// </summary>
        public List<te.TelemetryEventEntity> GetPendingTelemetry(int batchSize) =>
            WithRepos(r => r.Operational.GetPendingTelemetry(batchSize));

        public void MarkTelemetrySynced(int id) => WithRepos(r => r.Operational.MarkTelemetrySynced(id));

        public void TrimTelemetryOverflow(int cap) => WithRepos(r => r.Operational.TrimTelemetryOverflow(cap));

        public bool IncrementTelemetryRetry(int id) => WithRepos(r => r.Operational.IncrementTelemetryRetry(id));

// ===== Mapping (entity -> view model) =====
private static User MapUser(te.User u) => new User
{
    Id = u.Id,
    Username = u.Username,
    Role = u.Role,
    FullName = u.FullName ?? "",
    IsActive = u.IsActive == 1,
    LastLogin = u.LastLogin,
    MustChangePassword = u.MustChangePassword == 1
};

/// <summary>
/// Null text columns become empty strings, an empty Version becomes "1.0", a null CreatedBy becomes
/// 0, and IsSystem is true only for 1.
/// </summary>
private static Recipe MapRecipe(te.Recipe r)
{
    var recipe = new Recipe
    {
        Id = r.Id,
        RecipeId = r.RecipeId,
        RecipeName = r.RecipeName,
        ProductKey = r.ProductKey,
        Description = r.Description ?? "",
        Author = r.Author ?? "",
        Version = string.IsNullOrEmpty(r.Version) ? "1.0" : r.Version,
        RecipeData = r.RecipeData,
        IsSystem = r.IsSystem == 1,
        CreatedBy = r.CreatedBy ?? 0,
        CreatedAt = r.CreatedAt ?? "",
        AlgorithmType = r.AlgorithmType ?? ""
    };

    // Deserialize RecipeData into Steps.
    var steps = !string.IsNullOrEmpty(recipe.RecipeData)
        ? JsonSerializer.Deserialize<List<RecipeStep>>(recipe.RecipeData) ?? new List<RecipeStep>()
        : new List<RecipeStep>();
    // Steps is always a new ObservableCollection and never null. For example, RecipeData "[]"
    // gives an empty collection, and so does a null or empty RecipeData.
    recipe.Steps = new ObservableCollection<RecipeStep>(steps);

    return recipe;
}

/// <summary>
/// Mirrors MapRecipe: CreatedBy 0 is stored as null and reads back as 0, and IsSystem becomes 1 or
/// 0. RecipeData must already hold the serialized steps, which SaveRecipe arranges.
/// </summary>
private static te.Recipe MapRecipeEntity(Recipe recipe) => new te.Recipe
{
    Id = recipe.Id,
    RecipeId = recipe.RecipeId,
    RecipeName = recipe.RecipeName,
    ProductKey = recipe.ProductKey,
    Description = recipe.Description,
    Author = recipe.Author,
    Version = recipe.Version,
    RecipeData = recipe.RecipeData,
    IsSystem = recipe.IsSystem ? 1 : 0,
    CreatedBy = recipe.CreatedBy == 0 ? (int?)null : recipe.CreatedBy,
    CreatedAt = recipe.CreatedAt,
    AlgorithmType = recipe.AlgorithmType ?? ""
};

/// <summary>
/// An empty or null CompletionStatus reads as "completed", and a null UserId reads as 0. Null
/// ProductKey, RecipeId and CreatedAt become empty strings. OperatorName and HasAnalysis are not
/// set here; the callers that need them fill them in.
/// </summary>
private static TestRecord MapTestRecord(te.TestRecord r) => new TestRecord
{
    Id = r.Id,
    UserId = r.UserId ?? 0,
    SampleId = r.SampleId,
    ProductKey = r.ProductKey ?? "",
    RecipeId = r.RecipeId ?? "",
    Status = r.Status,
    ErrorMessage = r.ErrorMessage,
    CreatedAt = r.CreatedAt ?? "",
    CompletedAt = r.CompletedAt,
    CloudId = r.CloudId,
    ProducerName = r.ProducerName,
    ProductId = r.ProductId,
    ProducerTenantId = r.ProducerTenantId,
    ProductVersionSeq = r.ProductVersionSeq,
    CalibrationVersion = r.CalibrationVersion,
    PrevHash = r.PrevHash,
    OwnHash = r.OwnHash,
    CompletionStatus = string.IsNullOrEmpty(r.CompletionStatus) ? "completed" : r.CompletionStatus,
    ErrorKey = r.ErrorKey,
    ReaderId = r.ReaderId,
    ReaderCounter = r.ReaderCounter,
    ImageHash = r.ImageHash,
    SeqNonce = r.SeqNonce,
    ReaderSig = r.ReaderSig,
    DetectionId = r.DetectionId,
    LotNo = r.LotNo,
    Species = r.Species,
    PetName = r.PetName,
    PetDescription = r.PetDescription,
    HospitalName = r.HospitalName,
    DoctorName = r.DoctorName,
    PhoneNumber = r.PhoneNumber,
    UploadAbandoned = r.UploadAbandoned != 0
};

/// <summary>
/// Null strings become empty strings, and MapProductEntity turns empty strings back into null. An
/// empty Producer is therefore null in storage and "" in the model.
/// </summary>
private static CachedProduct MapProduct(te.CachedProduct p) => new CachedProduct
{
    Id = p.Id,
    ProducerTenantId = p.ProducerTenantId,
    Producer = p.ProducerName ?? "",
    ProductKey = p.ProductKey,
    ProductName = p.ProductName ?? "",
    AlgorithmType = p.AlgorithmType ?? "",
    RecipeJson = p.RecipeJson,
    CalibrationJson = p.CalibrationJson ?? "",
    Version = p.Version ?? "",
    VersionSeq = p.VersionSeq,
    CalibrationId = p.CalibrationId ?? "",
    CalibrationVersion = p.CalibrationVersion ?? "",
    SyncedAt = p.SyncedAt ?? "",
};

/// <summary>
/// An empty RecipeJson is stored as "[]" rather than null. SyncedAt is not set on the entity.
/// </summary>
private static te.CachedProduct MapProductEntity(CachedProduct p) => new te.CachedProduct
{
    Id = p.Id,
    ProducerTenantId = p.ProducerTenantId,
    ProducerName = string.IsNullOrEmpty(p.Producer) ? null : p.Producer,
    ProductKey = p.ProductKey,
    ProductName = string.IsNullOrEmpty(p.ProductName) ? null : p.ProductName,
    AlgorithmType = string.IsNullOrEmpty(p.AlgorithmType) ? null : p.AlgorithmType,
    RecipeJson = string.IsNullOrEmpty(p.RecipeJson) ? "[]" : p.RecipeJson,
    CalibrationJson = string.IsNullOrEmpty(p.CalibrationJson) ? null : p.CalibrationJson,
    Version = string.IsNullOrEmpty(p.Version) ? null : p.Version,
    VersionSeq = p.VersionSeq,
    CalibrationId = string.IsNullOrEmpty(p.CalibrationId) ? null : p.CalibrationId,
    CalibrationVersion = string.IsNullOrEmpty(p.CalibrationVersion) ? null : p.CalibrationVersion,
};

/// <summary>
/// Null producer and product names are stored as empty strings rather than null.
/// </summary>
private static te.DeviceBindingCacheEntity MapDeviceBindingEntity(DeviceBindingInfo b) => new te.DeviceBindingCacheEntity
{
    MainProductId = b.MainProductId,
    ProducerTenantId = b.ProducerTenantId,
    ProducerName = b.ProducerName ?? "",
    MainProductName = b.MainProductName ?? "",
    UpdatedAt = DateTimeOffset.UtcNow.ToString("o"),
};

private static DeviceBindingInfo MapDeviceBinding(te.DeviceBindingCacheEntity e) => new DeviceBindingInfo
{
    MainProductId = e.MainProductId,
    ProducerTenantId = e.ProducerTenantId,
    ProducerName = e.ProducerName ?? "",
    MainProductName = e.MainProductName ?? "",
};

/// <summary>
/// Online state is not stored, so every cached device comes back offline. A missing name falls back
/// to "BeldeDor".
/// </summary>
private static DiscoveredDevice MapDevice(te.Device d) => new DiscoveredDevice
{
    Id = d.Id,
    DeviceName = string.IsNullOrEmpty(d.DeviceName) ? "BeldeDor" : d.DeviceName,
    IpAddress = d.IpAddress ?? "",
    Port = d.Port,
    LastSeen = d.LastSeen,
    IsOnline = false
};

/// <summary>
/// A null TestRecordId becomes 0, and Synced is true only when the stored value is 1.
/// </summary>
private static ImageRecord MapImage(te.TestRecordImage i) => new ImageRecord
{
    Id = i.Id,
    TestRecordId = i.TestRecordId ?? 0,
    Filename = i.Filename,
    FilePath = i.FilePath,
    CaptureTime = i.CaptureTime,
    ImageType = i.ImageType,
    StepNumber = i.StepNumber,
    FileSize = i.FileSize,
    CloudUrl = i.CloudUrl,
    Synced = i.Synced == 1
};

/// <summary>
/// IsAbnormal is true only for 1, matching the 1 or 0 that SaveConcentrationResult writes. An empty
/// unit reads as ng/mL.
/// </summary>
private static ConcentrationResult MapConcentration(te.ConcentrationResultEntity c) => new ConcentrationResult
{
    Id = c.Id,
    DotIndex = c.DotIndex,
    GridRow = c.GridRow,
    GridCol = c.GridCol,
    Signal = c.SignalValue,
    Concentration = c.Concentration ?? double.NaN,   // null maps to NaN
    Unit = string.IsNullOrEmpty(c.ConcentrationUnit) ? "ng/mL" : c.ConcentrationUnit,
    IsAbnormal = c.IsAbnormal == 1,
    Algorithm = c.Algorithm ?? ""
};

// ===== License mapping (entity -> view model) =====

private static LicenseInfo MapLicenseInfo(te.LicenseInfoEntity e) => new LicenseInfo
{
    TotalUses = e.TotalUses,
    ConsumedUses = e.ConsumedUses,
    LastSyncAt = e.LastSyncAt,
    DeviceSerial = e.DeviceSerial,
    Hmac = e.Hmac,
    OfflineUsesSinceSync = e.OfflineUsesSinceSync,
    LastKnownGoodUtc = e.LastKnownGoodUtc
};

/// <summary>
/// Id is fixed at 1 whatever the input, so every entity built here carries the same key.
/// </summary>
private static te.LicenseInfoEntity MapLicenseInfoEntity(LicenseInfo info) => new te.LicenseInfoEntity
{
    Id = 1,
    TotalUses = info.TotalUses,
    ConsumedUses = info.ConsumedUses,
    LastSyncAt = info.LastSyncAt,
    DeviceSerial = info.DeviceSerial,
    Hmac = info.Hmac,
    OfflineUsesSinceSync = info.OfflineUsesSinceSync,
    LastKnownGoodUtc = info.LastKnownGoodUtc
};

/// <summary>
/// Null balances read as 0, and WasOffline and Synced are true only for a stored 1.
/// </summary>
private static UsageLogEntry MapUsageLog(te.UsageLogEntity u) => new UsageLogEntry
{
    Id = u.Id,
    TestRecordId = u.TestRecordId,
    IdempotencyKey = u.IdempotencyKey,
    BalanceBefore = u.BalanceBefore ?? 0,
    BalanceAfter = u.BalanceAfter ?? 0,
    WasOffline = u.WasOffline == 1,
    Synced = u.Synced == 1,
    ConsumedAt = u.ConsumedAt,
    PrevHash = u.PrevHash,
    OwnHash = u.OwnHash
};
    }
}

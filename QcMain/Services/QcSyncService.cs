/*
 * Pulls laboratory master data from the web API into the local database and reports what happened
 * in one QcSyncReport, pushing queued local changes before it downloads. SyncMasterDataAsync runs
 * the steps in a fixed order: activation check, catalog gate, work groups and their personnel,
 * instruments, instrument controls, pending pushes, serums per form with their tests, roles,
 * users, instrument workers, then the organization-manager lookup. A CatalogGate compares server
 * content hashes with saved ones so unchanged data sets are skipped, and it records new hashes
 * only for sets that did not fail. The static Map methods turn loosely shaped JSON into DTOs,
 * accepting several key spellings. The `_workGroupSyncFailed` flag is the one piece of state
 * shared between the orchestrator and the work-group workers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using QcMain.Models;
using QcMain.Theme;
using Facad;
using DLSQLC;

namespace QcMain.Services
{
    /// <summary>
    /// همگام‌سازی اطلاعات اصلی (بخش‌ها، تجهیزات، کاربران و سرم‌ها) از سامانه وب به سیستم محلی.
    /// </summary>
    public class QcSyncService
    {
        /// <summary>
        /// API client used for every request. Its HasToken decides whether a sync may start at all.
        /// </summary>
        private readonly LordetroWebApiClient _client;
        /// <summary>
        /// Added to warnings and used as FatalError when the server says this machine is not
        /// activated. Its opening phrase is also the text IsSystemNotActivated looks for in
        /// exception messages.
        /// </summary>
        private const string SystemNotActivatedNotice =
            "این سیستم در سامانه وب فعال نشده است. هیچ داده‌ای دریافت نشد. پس از فعال‌سازی این رایانه در سامانه وب، دوباره همگام‌سازی کنید.";
        /// <summary>
        /// Local persistence for work groups, work-group personnel, instruments and serums-in-lab.
        /// </summary>
        private readonly QcLocalMasterStore _store = new QcLocalMasterStore();
        /// <summary>
        /// Local persistence for roles, users and instrument workers.
        /// </summary>
        private readonly QcLocalIdentityStore _identity = new QcLocalIdentityStore();
        /// <summary>
        /// Set to true by SyncWorkGroupsIntoAsync or by any of its personnel fetch tasks, which run
        /// on pool threads. SyncMasterDataAsync clears it before the work-group step and reads it
        /// afterwards. volatile makes writes from those tasks visible to the reading thread.
        /// </summary>
        private volatile bool _workGroupSyncFailed;

        public QcSyncService(LordetroWebApiClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Runs the full master sync and always returns a report rather than throwing. Failures of
        /// separate data sets become warnings and mark that set failed in the catalog. An exception
        /// that escapes a step without its own try/catch lands in the outer catch as FatalError and
        /// ends the run. forceFull makes LoadCatalogGateAsync return an empty gate, so nothing is
        /// skipped.
        /// </summary>
        public async Task<QcSyncReport> SyncMasterDataAsync(Action<string> progress = null, bool forceFull = false)
        {
            var report = new QcSyncReport();
            // Without a token no request is made. The throttle is not created yet, so no progress
            // is reported on this path.
            if (!_client.HasToken)
            {
                report.FatalError = "ورود به سامانه وب انجام نشده است. ابتدا از منوی «همگام‌سازی وب» وارد شوید.";
                report.FinishedAt = DateTime.Now;
                return report;
            }

            // Every progress message below goes through the throttle: at most one every 250 ms,
            // keeping the latest. The finally block flushes the last held message.
            var throttle = new ProgressThrottle(progress, 250);
            progress = throttle.Report;

            try
            {
                // Checked before any local work so an inactive system changes nothing.
                // BlockedBecauseSystemInactiveAsync has already filled the report. The finally
                // block still flushes progress.
                if (await BlockedBecauseSystemInactiveAsync(report, progress).ConfigureAwait(false))
                {
                    return report;
                }

                // Called once, before the first local write of this run.
                Facad.Facad.ResetTransaction();
                // Lab code that scopes the catalog hashes and the local serum count for the whole
                // run.
                var lab = SafeLabCode();
                // Server hashes are loaded once. Every CanSkip, Remember and MarkFailed below uses
                // this same gate.
                var catalog = await LoadCatalogGateAsync(lab, forceFull, report, progress).ConfigureAwait(false);
                var skipWg = catalog.CanSkip("WorkGroups");
                var skipWgp = catalog.CanSkip("WorkGroupPersonel");
                // The server is contacted only when at least one of the two sets changed. When
                // just one changed, the flags below let SyncWorkGroupsIntoAsync skip the other
                // half.
                if (skipWg && skipWgp)
                {
                    report.Notes.Add("بخش‌ها و پرسنل بخش‌ها بدون تغییر بودند؛ از سرور دانلود نشد.");
                    ReportProgress(progress, "بخش‌ها بدون تغییر — رد شد");
                }
                else
                {
                    ReportProgress(progress, "دریافت فهرست بخش‌ها…");
                    _workGroupSyncFailed = false;
                    await SyncWorkGroupsIntoAsync(report, progress, skipHeaders: skipWg, skipPersonel: skipWgp).ConfigureAwait(false);
                    // A failure in either the header list or any single group's personnel marks
                    // both sets failed. RememberAll then leaves their old hashes in place and the
                    // next run downloads them again.
                    if (_workGroupSyncFailed)
                    {
                        catalog.MarkFailed("WorkGroups");
                        catalog.MarkFailed("WorkGroupPersonel");
                    }

                    // Skipped sets are not saved here because their hash already matches.
                    // RememberAll at the end re-saves them anyway unless they are marked failed.
                    if (!skipWg && !_workGroupSyncFailed)
                    {
                        catalog.Remember("WorkGroups");
                    }

                    if (!skipWgp && !_workGroupSyncFailed)
                    {
                        catalog.Remember("WorkGroupPersonel");
                    }
                }

                if (catalog.CanSkip("Instruments"))
                {
                    report.Notes.Add("تجهیزات بدون تغییر بودند؛ از سرور دانلود نشد.");
                    ReportProgress(progress, "تجهیزات بدون تغییر — رد شد");
                }
                else
                {
                    ReportProgress(progress, "دریافت فهرست تجهیزات…");
                    // No try/catch here. An exception from the instrument download ends the run
                    // through the outer catch, and the serum, role and user steps do not run.
                    await SyncInstrumentsIntoAsync(report).ConfigureAwait(false);
                    catalog.Remember("Instruments");
                }

                if (catalog.CanSkip("IControls"))
                {
                    report.Notes.Add("کنترل‌های دستگاه بدون تغییر بودند؛ از سرور دانلود نشد.");
                    ReportProgress(progress, "کنترل دستگاه بدون تغییر — رد شد");
                }
                else
                {
                    try
                    {
                        ReportProgress(progress, "همگام‌سازی کنترل‌های دستگاه…");
                        // Unlike instruments, a failure here only adds a warning, and the run goes
                        // on.
                        await SyncInstrumentControlsLwwAsync(report, progress).ConfigureAwait(false);
                        catalog.Remember("IControls");
                    }
                    catch (Exception ex)
                    {
                        catalog.MarkFailed("IControls");
                        report.Warnings.Add("همگام‌سازی کنترل دستگاه انجام نشد. " + SafeUserMessage(ex));
                    }
                }

                // serumErrors counts the forms whose download threw. systemBlocked stops further
                // server calls once the not-activated message has been seen.
                var serumErrors = 0;
                var systemBlocked = false;
                // Local serum and control-result changes are sent before any serum is downloaded,
                // so the downloads see them. These two calls have no local try/catch.
                await PushPendingSerumInLabAsync(report, progress).ConfigureAwait(false);
                await PushPendingControlResultsAsync(report, progress).ConfigureAwait(false);
                // Each key is the API form name, shown to the user via FormTitle. Each value is
                // the local form id used in requests, queries and catalog scope keys.
                foreach (var kv in ApiFormToLocalId)
                {
                    var formId = kv.Value;
                    var formTitle = FormTitle(kv.Key);
                    try
                    {
                        // Once the system is known to be blocked, the remaining forms are marked
                        // failed without another request. RememberAll is skipped anyway because
                        // SystemNotActivated is set.
                        if (systemBlocked)
                        {
                            catalog.MarkFailed("SerumInLab", formId);
                            continue;
                        }

                        // A form is skipped only when local rows exist, its hash is unchanged, and
                        // no serum event is queued in any form. A local count of 0 always forces a
                        // download even when the hash matches, so an emptied local table is
                        // refilled.
                        var localSerumCount = LocalSerumInLabCount(lab, formId);
                        if (localSerumCount > 0
                            && catalog.CanSkip("SerumInLab", formId)
                            && !QcSerumSyncSnapshotStore.HasAnyPendingEventLog())
                        {
                            report.Notes.Add("سرم‌های بخش «" + formTitle + "» بدون تغییر بودند؛ از سرور دانلود نشد.");
                            ReportProgress(progress, "سرم «" + formTitle + "» بدون تغییر — رد شد");
                            continue;
                        }

                        ReportProgress(progress, "دریافت سرم‌های بخش «" + formTitle + "»…");
                        var serumsToken = await _client.GetSerumControlsInLabAsync(formId).ConfigureAwait(false);
                        var serums = MapSerumsInLab(serumsToken, formId);
                        // Tests are fetched two at a time and attached to each DTO before the LWW
                        // merge persists them. One failed test fetch makes the form count as
                        // failed, so it is downloaded again next run.
                        var serumTestsOk = await LoadSerumTestsParallelAsync(serums, formId, formTitle, report, progress, 2).ConfigureAwait(false);
                        ReportProgress(progress, "همگام‌سازی سرم‌های بخش «" + formTitle + "»…");
                        await SyncSerumsLwwAsync(serums, formId, formTitle, report, progress, 2).ConfigureAwait(false);
                        // Counts the mapped serums whether or not they were written locally.
                        report.SerumFromServer += serums.Count;
                        if (serumTestsOk)
                        {
                            catalog.Remember("SerumInLab", formId);
                        }
                        else
                        {
                            catalog.MarkFailed("SerumInLab", formId);
                        }
                    }
                    catch (Exception ex)
                    {
                        serumErrors++;
                        catalog.MarkFailed("SerumInLab", formId);

                        // The not-activated case is recognised only by the exception message text.
                        // The warning is added once however many forms fail this way.
                        if (IsSystemNotActivated(ex))
                        {
                            systemBlocked = true;
                            report.SystemNotActivated = true;
                            if (!report.Warnings.Contains(SystemNotActivatedNotice))
                            {
                                report.Warnings.Add(SystemNotActivatedNotice);
                            }

                            ReportProgress(progress, "این سیستم در سامانه وب فعال نشده است");
                            continue;
                        }

                        report.Warnings.Add("دریافت سرم‌های ثبت‌شده آزمایشگاه برای بخش «" + formTitle + "» از سرور انجام نشد. " + SafeUserMessage(ex));
                    }
                }

                // Stays empty when the user-role fetch fails or is skipped. PersistUsers then
                // receives no role links, which the warning below describes as the default role.
                var userInRolesList = new List<WebUserInRoleDto>();
                var skipRoles = catalog.CanSkip("Roles");
                var skipUserInRoles = catalog.CanSkip("UserInRoles");
                // Users are persisted together with their role links, so they are skipped only
                // when both the personnel and user-role hashes are unchanged.
                var skipPersonels = catalog.CanSkip("Personels") && skipUserInRoles;
                if (skipRoles)
                {
                    report.Notes.Add("نقش‌ها بدون تغییر بودند؛ از سرور دانلود نشد.");
                }
                else
                {
                    try
                    {
                        ReportProgress(progress, "دریافت نقش‌ها و دسترسی‌ها…");
                        var rolesToken = await _client.GetRolesByLabCodeAsync(lab).ConfigureAwait(false);
                        var roles = MapRoles(rolesToken);
                        // Roles are persisted independently of users. Their counts go into the
                        // shared report.Counts.
                        _identity.PersistRoles(roles, report.Counts);
                        report.RolesFromServer = roles.Count;
                        catalog.Remember("Roles");
                    }
                    catch (Exception ex)
                    {
                        catalog.MarkFailed("Roles");
                        report.Warnings.Add("دریافت نقش‌ها از سرور انجام نشد. " + SafeUserMessage(ex));
                    }
                }

                if (skipPersonels)
                {
                    report.Notes.Add("کاربران و نقش کاربران بدون تغییر بودند؛ از سرور دانلود نشد.");
                }
                else
                {
                    try
                    {
                        ReportProgress(progress, "دریافت نقش کاربران…");
                        var userInRolesToken = await _client.GetUserInRolesAsync().ConfigureAwait(false);
                        userInRolesList = MapUserInRoles(userInRolesToken);
                        // Remembered as soon as the user-role list is mapped, before users are
                        // persisted.
                        catalog.Remember("UserInRoles");
                    }
                    catch (Exception ex)
                    {
                        catalog.MarkFailed("UserInRoles");
                        report.Warnings.Add("دریافت نقش‌های کاربران از سرور انجام نشد؛ کاربران با نقش پیش‌فرض ذخیره شدند. " + SafeUserMessage(ex));
                    }

                    try
                    {
                        ReportProgress(progress, "دریافت کاربران و رمز ورود…");
                        JToken personelsToken = null;
                        // Any exception from the full personnel endpoint falls back to the
                        // active-personnel endpoint. If the fallback also throws, the outer catch
                        // below marks Personels failed.
                        try
                        {
                            personelsToken = await _client.GetPersonelsAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                            personelsToken = await _client.GetActivePersonelsAsync(true).ConfigureAwait(false);
                        }

                        var personels = MapPersonels(personelsToken);
                        _identity.PersistUsers(personels, userInRolesList, report.Counts);
                        report.UsersFromServer = personels.Count;
                        catalog.Remember("Personels");
                    }
                    catch (Exception ex)
                    {
                        catalog.MarkFailed("Personels");
                        report.Warnings.Add("دریافت کاربران از سرور انجام نشد. " + SafeUserMessage(ex));
                    }
                }

                if (catalog.CanSkip("IWorkers"))
                {
                    report.Notes.Add("کاربران آموزش‌دیده دستگاه‌ها بدون تغییر بودند؛ از سرور دانلود نشد.");
                }
                else
                {
                    try
                    {
                        ReportProgress(progress, "دریافت کاربران آموزش‌دیده دستگاه‌ها…");
                        var iWorkersToken = await _client.GetIWorkersAsync().ConfigureAwait(false);
                        var iWorkers = MapIWorkers(iWorkersToken);
                        _identity.PersistIWorkers(iWorkers, report.Counts);
                        report.WorkersFromServer = iWorkers.Count;
                        int workersListCount;
                        // Missing workers are removed only when the response really was a list.
                        // The raw element count is passed alongside the mapped list, which may be
                        // shorter because rows without codes are dropped.
                        if (TryCountList(iWorkersToken, out workersListCount))
                        {
                            var iWorkersWarn = _identity.RemoveIWorkersMissingOnServer(iWorkers, workersListCount, report.Counts);
                            if (!string.IsNullOrEmpty(iWorkersWarn))
                            {
                                report.Warnings.Add(iWorkersWarn);
                            }
                        }
                        else
                        {
                            report.Warnings.Add("پاسخ سرور برای کاربران آموزش‌دیده فهرست نبود؛ هیچ کاربری حذف نشد.");
                        }
                        catalog.Remember("IWorkers");
                    }
                    catch (Exception ex)
                    {
                        catalog.MarkFailed("IWorkers");
                        report.Warnings.Add("دریافت کاربران آموزش‌دیده از سرور انجام نشد. " + SafeUserMessage(ex));
                    }
                }

                // The organization-manager lookup is best effort. Every exception, including
                // failing to read the online user, is ignored, and an empty user name is passed
                // on.
                try
                {
                    string onlineUser = "";
                    try
                    {
                        onlineUser = Facad.Facad.UserGetOnlineUser();
                    }
                    catch
                    {
                    }

                    await QcSessionAccess.ResolveOrganizationManagerAsync(onlineUser, lab, _client).ConfigureAwait(false);
                }
                catch
                {
                }

                // While the system is not activated no hash is recorded, so a later run downloads
                // everything again.
                if (!report.SystemNotActivated)
                {
                    catalog.RememberAll();
                }

                // The stored value is local time (DateTime.Now), not UTC. The "/" in the format
                // and the calendar follow the current culture.
                Properties.Settings.Default.LastSyncUtc = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
                Properties.Settings.Default.Save();

                // Added only when some serums were downloaded and not every form threw.
                if (report.SerumFromServer > 0 && serumErrors < ApiFormToLocalId.Count)
                {
                    report.Notes.Add("برای سرم‌های دانلودشده، همگام‌سازی LWW (آخرین تغییر برنده) اعمال می‌شود.");
                }

                report.Notes.Add("برای کنترل‌های دستگاه، همگام‌سازی LWW (آخرین تغییر برنده) اعمال می‌شود.");

                ReportProgress(progress, "همگام‌سازی وب تمام شد.");
                // Reached whenever no exception escaped, even with warnings or a mid-loop
                // not-activated result.
                report.Completed = true;
            }
            catch (Exception ex)
            {
                // Only exceptions from steps without their own handler reach here. The report
                // keeps whatever notes, warnings and counts were gathered before.
                report.FatalError = "همگام‌سازی کامل نشد. " + SafeUserMessage(ex);
            }
            finally
            {
                throttle.Flush();
            }

            // FinishedAt is set after the flush on both the success and the fatal path.
            report.FinishedAt = DateTime.Now;
            return report;
        }

        /// <summary>
        /// Does nothing unless the serum snapshot store reports a queued event.
        /// </summary>
        private async Task PushPendingSerumInLabAsync(QcSyncReport report, Action<string> progress)
        {
            if (!QcSerumSyncSnapshotStore.HasAnyPendingEventLog())
            {
                return;
            }

            ReportProgress(progress, "ارسال تغییرات محلی سرم به سرور…");
            var pusher = new QcSerumInLabPushService(_client);
            var pushResult = await pusher.PushPendingAsync().ConfigureAwait(false);
            ApplySerumPushResult(report, pushResult);
        }

        /// <summary>
        /// Same pattern as the serum push, for control results. QcControlResultPushService reports
        /// whether anything is queued.
        /// </summary>
        private async Task PushPendingControlResultsAsync(QcSyncReport report, Action<string> progress)
        {
            if (!QcControlResultPushService.HasAnyPendingEventLog())
            {
                return;
            }

            ReportProgress(progress, "ارسال نتایج کنترل به سرور…");
            var pusher = new QcControlResultPushService(_client);
            var pushResult = await pusher.PushPendingAsync().ConfigureAwait(false);
            ApplyControlResultPushResult(report, pushResult);
        }

        /// <summary>
        /// Merges one control-result push into the report. An error with a message adds only a
        /// warning, and no counts are added. A result that was neither attempted nor sent anything
        /// leaves the report untouched. A failed result with a blank Error falls through and adds
        /// its counts.
        /// </summary>
        private static void ApplyControlResultPushResult(QcSyncReport report, LabSyncPushResult pushResult)
        {
            if (report == null || pushResult == null)
            {
                return;
            }

            if (!pushResult.Ok && !string.IsNullOrWhiteSpace(pushResult.Error))
            {
                report.Warnings.Add(pushResult.Error);
                return;
            }

            if (!pushResult.Attempted && pushResult.Sent == 0)
            {
                return;
            }

            report.ControlResultPushSent += pushResult.Sent;
            report.ControlResultPushSkipped += pushResult.Skipped;
            report.ControlResultDailyPushSent += pushResult.ControlResultDailySent;
            report.ControlResultPrecisionPushSent += pushResult.ControlResultPrecisionSent;
            report.ControlResultTTestPushSent += pushResult.ControlResultTTestSent;
            report.ControlResultSpecialPushSent += pushResult.ControlResultSpecialSent;

            if (pushResult.Sent > 0)
            {
                report.Notes.Add("ارسال نتایج کنترل: " + pushResult.Sent + " مورد پذیرفته شد" + (pushResult.Skipped > 0 ? "، " + pushResult.Skipped + " رد شد" : "") + ".");
                if (pushResult.SentKeys != null && pushResult.SentKeys.Count > 0)
                {
                    // Lists at most eight sent keys. With 11 keys the note shows the first 8
                    // followed by "and 3 more" in Persian.
                    var take = Math.Min(8, pushResult.SentKeys.Count);
                    var preview = string.Join("، ", pushResult.SentKeys.GetRange(0, take));
                    if (pushResult.SentKeys.Count > take)
                    {
                        preview += " و " + (pushResult.SentKeys.Count - take) + " مورد دیگر";
                    }

                    report.Notes.Add("نتایج ارسال‌شده: " + preview);
                }
            }
            else if (pushResult.Skipped > 0)
            {
                report.Warnings.Add("صف ارسال نتایج کنترل بررسی شد ولی مورد قابل‌ارسالی نماند (" + pushResult.Skipped + " رد شد).");
            }
        }

        /// <summary>
        /// Same merge rules as ApplyControlResultPushResult, applied to the serum counters.
        /// </summary>
        private static void ApplySerumPushResult(QcSyncReport report, LabSyncPushResult pushResult)
        {
            if (report == null || pushResult == null)
            {
                return;
            }

            if (!pushResult.Ok && !string.IsNullOrWhiteSpace(pushResult.Error))
            {
                report.Warnings.Add(pushResult.Error);
                return;
            }

            if (!pushResult.Attempted && pushResult.Sent == 0)
            {
                return;
            }

            report.SerumPushSent += pushResult.Sent;
            report.SerumPushSkipped += pushResult.Skipped;
            report.SerumInLabPushSent += pushResult.SerumInLabSent;
            report.SerumInLabTestPushSent += pushResult.SerumInLabTestSent;

            if (pushResult.Sent > 0)
            {
                report.Notes.Add("ارسال سرم: " + pushResult.Sent + " مورد پذیرفته شد" + (pushResult.Skipped > 0 ? "، " + pushResult.Skipped + " رد شد" : "") + ".");
                if (pushResult.SentKeys != null && pushResult.SentKeys.Count > 0)
                {
                    var take = Math.Min(8, pushResult.SentKeys.Count);
                    var preview = string.Join("، ", pushResult.SentKeys.GetRange(0, take));
                    if (pushResult.SentKeys.Count > take)
                    {
                        preview += " و " + (pushResult.SentKeys.Count - take) + " مورد دیگر";
                    }

                    report.Notes.Add("موارد ارسال‌شده: " + preview);
                }
            }
            else if (pushResult.Skipped > 0)
            {
                report.Warnings.Add("صف ارسال سرم بررسی شد ولی مورد قابل‌ارسالی نماند (" + pushResult.Skipped + " رد شد).");
            }
        }

        /// <summary>
        /// Same merge rules for instrument-control pushes, without the preview of sent keys.
        /// </summary>
        private static void ApplyIControlPushResult(QcSyncReport report, LabSyncPushResult pushResult)
        {
            if (report == null || pushResult == null)
            {
                return;
            }

            if (!pushResult.Ok && !string.IsNullOrWhiteSpace(pushResult.Error))
            {
                report.Warnings.Add(pushResult.Error);
                return;
            }

            if (!pushResult.Attempted && pushResult.Sent == 0)
            {
                return;
            }

            report.IControlPushSent += pushResult.Sent;
            report.IControlPushSkipped += pushResult.Skipped;
            report.IControlHeaderPushSent += pushResult.IControlSent;
            report.IControlProgramPushSent += pushResult.IControlProgramSent;
            report.IControlProgramLevelPushSent += pushResult.IControlProgramLevelSent;

            if (pushResult.Sent > 0)
            {
                report.Notes.Add("ارسال کنترل دستگاه: " + pushResult.Sent + " مورد پذیرفته شد" + (pushResult.Skipped > 0 ? "، " + pushResult.Skipped + " رد شد" : "") + ".");
            }
            else if (pushResult.Skipped > 0)
            {
                report.Warnings.Add("صف ارسال کنترل دستگاه بررسی شد ولی مورد قابل‌ارسالی نماند (" + pushResult.Skipped + " رد شد).");
            }
        }

        /// <summary>
        /// Last-writer-wins merge for instrument controls, in three passes: find controls changed
        /// only locally, push local changes and re-read the server list, then apply the server
        /// list. A control changed only locally has a local row, a saved hash equal to the server
        /// hash (so the server did not change), and a pending event. Existence checks that throw
        /// count as "not local".
        /// </summary>
        private async Task SyncInstrumentControlsLwwAsync(QcSyncReport report, Action<string> progress)
        {
            ReportProgress(progress, "دریافت کنترل‌های دستگاه از سرور…");
            var controlsToken = await _client.GetInstrumentControlsAsync().ConfigureAwait(false);
            var hubItems = MapInstrumentControls(controlsToken);
            report.IControlsFromServer = hubItems.Count;

            var store = new QcIControlSyncStore();
            var localWinControls = new List<WebInstrumentControlDto>();
            foreach (var item in hubItems)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Code))
                {
                    continue;
                }

                // When the snapshot store's IsProgram accepts the kind, the key uses
                // IControlProgram, otherwise IControl. The same key is used for the hash and for
                // the pending-event lookups.
                var entityKind = QcIControlSyncSnapshotStore.IsProgram(item.EntityKind)
                    ? "IControlProgram"
                    : "IControl";
                var code = item.Code.Trim();
                var hubHash = QcIControlSyncSnapshotStore.ComputeContentHash(item);
                var savedHash = QcIControlSyncSnapshotStore.GetHash(entityKind, code);
                var hasPending = QcIControlSyncSnapshotStore.HasPendingEventLog(entityKind, code);
                var existsLocal = false;
                try
                {
                    existsLocal = QcIControlSyncSnapshotStore.IsProgram(entityKind)
                        ? Facad.Facad.IsIControlProgram(code)
                        : Facad.Facad.IsIControl(code);
                }
                catch
                {
                }

                if (existsLocal
                    && !string.IsNullOrEmpty(savedHash)
                    && string.Equals(savedHash, hubHash, StringComparison.OrdinalIgnoreCase)
                    && hasPending)
                {
                    localWinControls.Add(item);
                }
            }

            // The push receives the server list. After a push the list is fetched again so the
            // apply pass sees what the server now holds. If that re-fetch fails, the pre-push list
            // and token are kept.
            if (localWinControls.Count > 0)
            {
                ReportProgress(progress, "ارسال تغییرات محلی کنترل دستگاه…");
                var pusher = new QcIControlPushService(_client);
                var pushResult = await pusher.PushPendingAsync(hubItems).ConfigureAwait(false);
                ApplyIControlPushResult(report, pushResult);

                try
                {
                    controlsToken = await _client.GetInstrumentControlsAsync().ConfigureAwait(false);
                    hubItems = MapInstrumentControls(controlsToken);
                    report.IControlsFromServer = hubItems.Count;
                }
                catch (Exception reloadEx)
                {
                    report.Warnings.Add("بارگذاری مجدد کنترل دستگاه پس از ارسال ناموفق بود. " + SafeUserMessage(reloadEx));
                }
            }
            else
            {
                // With no local-only edits, a direct query still looks for any unsent event on the
                // three control tables, such as controls created locally that the server has never
                // seen. A failing query counts as "nothing pending".
                var hasAnyPending = false;

                try
                {
                    var dsPending = DLSQLC.DLSQLC.sqlselect(
                        "SELECT TOP 1 EventlogId FROM EventLog WHERE EventStatus='0' AND EventTableName IN (N'IControl',N'IControlProgram',N'IControlProgramLevel')");
                    hasAnyPending = dsPending != null
                        && dsPending.Tables.Count > 0
                        && dsPending.Tables[0].Rows.Count > 0;
                }
                catch
                {
                }

                if (hasAnyPending)
                {
                    ReportProgress(progress, "ارسال کنترل‌های جدید محلی…");
                    var pusher = new QcIControlPushService(_client);
                    var pushResult = await pusher.PushPendingAsync(hubItems).ConfigureAwait(false);
                    ApplyIControlPushResult(report, pushResult);
                    // Re-reads the server list only when the push succeeded and sent something.
                    // Errors from that re-read are ignored.
                    if (pushResult != null && pushResult.Ok && pushResult.Sent > 0)
                    {
                        try
                        {
                            controlsToken = await _client.GetInstrumentControlsAsync().ConfigureAwait(false);
                            hubItems = MapInstrumentControls(controlsToken);
                            report.IControlsFromServer = hubItems.Count;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Apply pass, per server item. Missing locally means insert without forcing. A changed
            // server hash means the server wins: local pending events are cancelled and the row is
            // overwritten. An unchanged server with a pending event means the push did not clear
            // it, so the row is left alone and a warning is added. Otherwise nothing changed.
            foreach (var m in hubItems)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.Code))
                {
                    report.Counts.IControlsSkipped++;
                    continue;
                }

                var entityKind = QcIControlSyncSnapshotStore.IsProgram(m.EntityKind)
                    ? "IControlProgram"
                    : "IControl";
                var code = m.Code.Trim();
                var hubHash = QcIControlSyncSnapshotStore.ComputeContentHash(m);
                var savedHash = QcIControlSyncSnapshotStore.GetHash(entityKind, code);
                var hasPending = QcIControlSyncSnapshotStore.HasPendingEventLog(entityKind, code);
                var existsLocal = false;
                try
                {
                    existsLocal = QcIControlSyncSnapshotStore.IsProgram(entityKind)
                        ? Facad.Facad.IsIControlProgram(code)
                        : Facad.Facad.IsIControl(code);
                }
                catch
                {
                }

                // A missing saved hash counts as changed. A control that exists locally but was
                // never snapshotted is therefore overwritten by the server copy.
                var serverContentChanged = string.IsNullOrEmpty(savedHash)
                    || !string.Equals(savedHash, hubHash, StringComparison.OrdinalIgnoreCase);

                if (!existsLocal)
                {
                    store.UpsertFromHub(m, forceUpdate: false, counts: report.Counts);
                    QcIControlSyncSnapshotStore.Save(entityKind, code, hubHash);
                }
                else if (serverContentChanged)
                {
                    if (hasPending)
                    {
                        QcIControlSyncSnapshotStore.CancelPendingEventLog(entityKind, code);
                    }

                    store.UpsertFromHub(m, forceUpdate: true, counts: report.Counts);
                    QcIControlSyncSnapshotStore.Save(entityKind, code, hubHash);
                }
                else if (hasPending)
                {
                    report.Warnings.Add(
                        "تغییرات محلی کنترل «" + code + "» ارسال نشد؛ برای جلوگیری از بازنویسی سرور رد شد.");
                    report.Counts.IControlsSkipped++;
                }
                else
                {
                    report.Counts.IControlsSkipped++;
                }
            }

            int controlsListCount;
            // Controls missing on the server are removed only when the last token used was
            // list-shaped. controlsToken and hubItems always come from the same fetch, so the raw
            // count matches the mapped list.
            if (TryCountList(controlsToken, out controlsListCount))
            {
                var controlsWarn = store.RemoveMissingOnServer(hubItems, controlsListCount, report.Counts);
                if (!string.IsNullOrEmpty(controlsWarn))
                {
                    report.Warnings.Add(controlsWarn);
                }
            }
        }

        /// <summary>
        /// Maps the control list. Rows without a code are dropped, a blank kind becomes "IControl",
        /// and an unparseable Order leaves the DTO default. Levels are read only from the exact
        /// keys "Levels" or "levels", keeping entries that have a level code. Duplicate codes are
        /// not removed here.
        /// </summary>
        internal static List<WebInstrumentControlDto> MapInstrumentControls(JToken token)
        {
            var list = new List<WebInstrumentControlDto>();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var code = Str(row, "Code", "code");
                if (string.IsNullOrWhiteSpace(code))
                {
                    continue;
                }

                var entityKind = Str(row, "EntityKind", "entityKind");
                if (string.IsNullOrWhiteSpace(entityKind))
                {
                    entityKind = "IControl";
                }

                var dto = new WebInstrumentControlDto
                {
                    EntityKind = entityKind,
                    Code = code.Trim(),
                    LabCode = Str(row, "LabCode", "labCode"),
                    InstrumentCode = Str(row, "InstrumentCode", "instrumentCode"),
                    Name = Str(row, "Name", "name"),
                    ControlKind = Str(row, "ControlKind", "controlKind"),
                    Level = Str(row, "Level", "level"),
                    Interval = Str(row, "Interval", "interval"),
                    Executor = Str(row, "Executor", "executor"),
                    Active = Str(row, "Active", "active"),
                    Note = Str(row, "Note", "note"),
                    Levels = new List<WebInstrumentControlLevelDto>()
                };

                int orderInt;
                // Order is parsed with the invariant culture, unlike the Int helper below.
                if (int.TryParse(Str(row, "Order", "order"), NumberStyles.Integer, CultureInfo.InvariantCulture, out orderInt))
                {
                    dto.Order = orderInt;
                }

                var levelsArr = (row["Levels"] ?? row["levels"]) as JArray;
                if (levelsArr != null)
                {
                    foreach (var lvToken in levelsArr)
                    {
                        if (lvToken == null || lvToken.Type != JTokenType.Object)
                        {
                            continue;
                        }

                        var lvCode = Str(lvToken, "Level", "level");
                        if (string.IsNullOrWhiteSpace(lvCode))
                        {
                            continue;
                        }

                        dto.Levels.Add(new WebInstrumentControlLevelDto
                        {
                            Level = lvCode.Trim(),
                            Active = Str(lvToken, "Active", "active")
                        });
                    }
                }

                list.Add(dto);
            }

            return list;
        }

        /// <summary>
        /// Last-writer-wins merge for one form's serums, shaped like the instrument-control merge.
        /// A blank formId falls back to form "1". Snapshot hashes are keyed by form, serial and
        /// company, while pending events are looked up by serial and company only. Serums lacking
        /// serial or company are ignored in the first pass and counted as skipped in the apply
        /// pass.
        /// </summary>
        private async Task SyncSerumsLwwAsync(List<WebSerumDto> serums, string formId, string formTitle, QcSyncReport report, Action<string> progress, int concurrency)
        {
            if (serums == null || serums.Count == 0)
            {
                return;
            }

            var lab = SafeLabCode();
            var form = string.IsNullOrWhiteSpace(formId) ? "1" : formId.Trim();
            var localWinSerums = new List<WebSerumDto>();

            foreach (var item in serums)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Serial) || string.IsNullOrWhiteSpace(item.Company))
                {
                    continue;
                }

                var serial = item.Serial.Trim();
                var company = item.Company.Trim();
                var existsLocal = false;
                try
                {
                    // Without a lab code every serum counts as new and is upserted without
                    // forcing.
                    if (!string.IsNullOrWhiteSpace(lab))
                    {
                        existsLocal = Facad.Facad.IsSerumControlInLab(lab, serial, company, form);
                    }
                }
                catch
                {
                }

                var hubHash = QcSerumSyncSnapshotStore.ComputeContentHash(item);
                var savedHash = QcSerumSyncSnapshotStore.GetHash(form, serial, company);
                var hasPending = QcSerumSyncSnapshotStore.HasPendingEventLog(serial, company);
                if (existsLocal
                    && !string.IsNullOrEmpty(savedHash)
                    && string.Equals(savedHash, hubHash, StringComparison.OrdinalIgnoreCase)
                    && hasPending)
                {
                    localWinSerums.Add(item);
                }
            }

            // Pushes when this form has local-only edits or when any serum event is still queued
            // anywhere, including one left over from the push before the form loop.
            if (localWinSerums.Count > 0 || QcSerumSyncSnapshotStore.HasAnyPendingEventLog())
            {
                ReportProgress(progress, "ارسال تغییرات محلی سرم («" + formTitle + "»)…");
                var pusher = new QcSerumInLabPushService(_client);
                var pushResult = await pusher.PushPendingAsync().ConfigureAwait(false);
                ApplySerumPushResult(report, pushResult);

                // Tests for the local-only serums are fetched again after the push. The serum list
                // itself is not re-read, and the result of this reload does not affect the
                // catalog.
                if (localWinSerums.Count > 0)
                {
                    await LoadSerumTestsParallelAsync(localWinSerums, formId, formTitle, report, progress, concurrency).ConfigureAwait(false);
                }
            }

            var stillPending = 0;
            foreach (var item in serums)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Serial) || string.IsNullOrWhiteSpace(item.Company))
                {
                    report.Counts.SerumSkipped++;
                    continue;
                }

                var serial = item.Serial.Trim();
                var company = item.Company.Trim();
                var existsLocal = false;
                try
                {
                    if (!string.IsNullOrWhiteSpace(lab))
                    {
                        existsLocal = Facad.Facad.IsSerumControlInLab(lab, serial, company, form);
                    }
                }
                catch
                {
                }

                var hubHash = QcSerumSyncSnapshotStore.ComputeContentHash(item);
                var savedHash = QcSerumSyncSnapshotStore.GetHash(form, serial, company);
                var hasPending = QcSerumSyncSnapshotStore.HasPendingEventLog(serial, company);
                var serverContentChanged = string.IsNullOrEmpty(savedHash)
                    || !string.Equals(savedHash, hubHash, StringComparison.OrdinalIgnoreCase);

                // Not local: insert without forcing and record the hash. Server changed: cancel
                // local pending events and force the server copy. Unchanged with a pending event:
                // keep the local row and count it as still pending.
                if (!existsLocal)
                {
                    _store.UpsertSerumInLabFromHub(item, forceUpdate: false, counts: report.Counts);
                    QcSerumSyncSnapshotStore.Save(form, serial, company, hubHash);
                }
                else if (serverContentChanged)
                {
                    if (hasPending)
                    {
                        QcSerumSyncSnapshotStore.CancelPendingEventLog(serial, company);
                    }

                    _store.UpsertSerumInLabFromHub(item, forceUpdate: true, counts: report.Counts);
                    QcSerumSyncSnapshotStore.Save(form, serial, company, hubHash);
                }
                else if (hasPending)
                {
                    stillPending++;
                    report.Counts.SerumSkipped++;
                }
                else
                {
                    report.Counts.SerumSkipped++;
                }
            }

            // One warning per form gives the number of serums whose local edits are still queued.
            if (stillPending > 0)
            {
                report.Warnings.Add(stillPending + " سرم در بخش «" + formTitle + "» هنوز در صف ارسال است؛ پس از رفع خطا دوباره همگام‌سازی کنید.");
            }
        }

        /// <summary>
        /// Fetches the test list of every serum concurrently, at most `concurrency` (at least 1)
        /// requests at once, and stores it on each DTO. A failed fetch leaves an empty test list
        /// and a warning. Returns true only when no fetch failed. An empty or null list returns
        /// true without any request.
        /// </summary>
        private async Task<bool> LoadSerumTestsParallelAsync(List<WebSerumDto> serums, string formId, string formTitle, QcSyncReport report, Action<string> progress, int concurrency)
        {
            if (serums == null || serums.Count == 0)
            {
                return true;
            }

            var failed = 0;

            var total = serums.Count;
            var done = 0;
            var gate = new SemaphoreSlim(Math.Max(1, concurrency));
            var tasks = new List<Task>(total);

            foreach (var item in serums)
            {
                var local = item;
                // One task per serum. The semaphore, not the task count, limits how many requests
                // run at once, so 30 serums with concurrency 2 create 30 tasks and 2 in-flight
                // calls.
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        try
                        {
                            var testsToken = await _client.GetSerumControlInLabTestsAsync(formId, local.Serial, local.Company).ConfigureAwait(false);
                            local.Tests = MapSerumInLabTests(testsToken);
                        }
                        catch (Exception ex)
                        {
                            Interlocked.Increment(ref failed);
                            // Warnings is a plain list shared by all tasks, so each add holds its
                            // lock.
                            lock (report.Warnings)
                            {
                                report.Warnings.Add("تست‌های سرم «" + local.Serial + "» بخش «" + formTitle + "» دریافت نشد. " + SafeUserMessage(ex));
                            }

                            local.Tests = new List<WebSerumTestDto>();
                        }
                    }
                    finally
                    {
                        // Released and counted in finally, so a failed fetch still frees its slot
                        // and advances the "n of total" progress.
                        gate.Release();
                        var n = Interlocked.Increment(ref done);
                        ReportProgress(progress, "تست سرم " + n + " از " + total + " («" + formTitle + "»)");
                    }
                }));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            return failed == 0;
        }

        /// <summary>
        /// Ignores a null callback and blank messages, and swallows exceptions from the callback so
        /// progress never stops a sync.
        /// </summary>
        private static void ReportProgress(Action<string> progress, string message)
        {
            if (progress == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            try
            {
                progress(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Thread-safe rate limiter for progress callbacks. Messages arriving within the interval
        /// replace one another, and only the newest is sent at the next allowed Report or at Flush.
        /// With 250 ms and calls at 0, 100, 200 and 300 ms, the 0 ms and 300 ms messages are sent
        /// and the other two are dropped.
        /// </summary>
        private sealed class ProgressThrottle
        {
            private readonly Action<string> _inner;
            private readonly int _minIntervalMs;
            private readonly object _gate = new object();
            /// <summary>
            /// MinValue marks "nothing sent yet", so the first message always goes out at once.
            /// </summary>
            private DateTime _lastEmitUtc = DateTime.MinValue;
            private string _pending;

            public ProgressThrottle(Action<string> inner, int minIntervalMs)
            {
                _inner = inner;
                // The interval is never below 50 ms.
                _minIntervalMs = Math.Max(50, minIntervalMs);
            }

            public void Report(string message)
            {
                if (_inner == null || string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                string send = null;
                lock (_gate)
                {
                    _pending = message;
                    var now = DateTime.UtcNow;
                    if (_lastEmitUtc == DateTime.MinValue
                        || (now - _lastEmitUtc).TotalMilliseconds >= _minIntervalMs)
                    {
                        send = _pending;
                        _pending = null;
                        _lastEmitUtc = now;
                    }
                }

                // The callback runs outside the lock, so a slow callback does not block other
                // threads that are reporting.
                if (send != null)
                {
                    SafeInvoke(send);
                }
            }

            /// <summary>
            /// Sends the last held message, if any, and updates the send time only when something
            /// was sent.
            /// </summary>
            public void Flush()
            {
                string send;
                lock (_gate)
                {
                    send = _pending;
                    _pending = null;
                    if (send != null)
                    {
                        _lastEmitUtc = DateTime.UtcNow;
                    }
                }

                if (send != null)
                {
                    SafeInvoke(send);
                }
            }

            private void SafeInvoke(string message)
            {
                try
                {
                    _inner(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Narrower sync that downloads only work groups (with personnel) and instruments, with no
        /// catalog gate and no progress. Work-group failures end up as warnings inside
        /// SyncWorkGroupsIntoAsync. An instrument failure becomes the report's FatalError.
        /// </summary>
        public async Task<QcSyncReport> SyncInstrumentsAsync()
        {
            var report = new QcSyncReport { InstrumentsOnly = true };
            if (!_client.HasToken)
            {
                report.FatalError = "ورود به سامانه وب انجام نشده است. ابتدا از منوی «همگام‌سازی وب» وارد شوید.";
                report.FinishedAt = DateTime.Now;
                return report;
            }

            try
            {
                if (await BlockedBecauseSystemInactiveAsync(report, null).ConfigureAwait(false))
                {
                    return report;
                }

                Facad.Facad.ResetTransaction();
                await SyncWorkGroupsIntoAsync(report).ConfigureAwait(false);
                await SyncInstrumentsIntoAsync(report).ConfigureAwait(false);
                report.Completed = true;
            }
            catch (Exception ex)
            {
                report.FatalError = "دریافت تجهیزات از سرور انجام نشد. " + SafeUserMessage(ex);
            }

            report.FinishedAt = DateTime.Now;
            return report;
        }

        /// <summary>
        /// Overload that always downloads both headers and personnel, without progress.
        /// </summary>
        private async Task SyncWorkGroupsIntoAsync(QcSyncReport report)
        {
            await SyncWorkGroupsIntoAsync(report, progress: null, skipHeaders: false, skipPersonel: false).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes work groups and then their personnel. With skipHeaders the locally stored
        /// groups supply the personnel targets and nothing is persisted for headers. Every
        /// exception is turned into a warning plus `_workGroupSyncFailed` instead of being
        /// rethrown.
        /// </summary>
        private async Task SyncWorkGroupsIntoAsync(QcSyncReport report, Action<string> progress, bool skipHeaders = false, bool skipPersonel = false)
        {
            try
            {
                List<WebWorkGroupDto> workGroups;
                if (skipHeaders)
                {
                    workGroups = LoadLocalWorkGroupsForSync();
                    report.Notes.Add("فهرست بخش‌ها بدون تغییر بود؛ فقط پرسنل بخش‌ها بررسی شد.");
                }
                else
                {
                    var wgToken = await _client.GetWorkGroupsAsync().ConfigureAwait(false);
                    workGroups = MapWorkGroups(wgToken);
                    if (report.Counts == null)
                    {
                        report.Counts = new SyncPersistResult();
                    }

                    _store.PersistWorkGroups(workGroups, report.Counts);
                    report.WorkGroupsFromServer = workGroups.Count;

                    int wgListCount;
                    // Local groups are removed only when the response was list-shaped. The raw
                    // count lets the store compare it with the mapped list.
                    if (TryCountList(wgToken, out wgListCount))
                    {
                        var wgWarn = _store.RemoveWorkGroupsMissingOnServer(workGroups, wgListCount, report.Counts);
                        if (!string.IsNullOrEmpty(wgWarn))
                        {
                            report.Warnings.Add(wgWarn);
                        }
                    }
                    else
                    {
                        report.Warnings.Add("پاسخ سرور برای بخش‌ها فهرست نبود؛ هیچ بخشی حذف نشد.");
                    }
                }

                if (skipPersonel)
                {
                    report.Notes.Add("پرسنل بخش‌ها بدون تغییر بودند؛ از سرور دانلود نشد.");
                    return;
                }

                // Personnel are fetched for the freshly mapped or locally loaded groups, so a
                // header change is in effect before personnel are saved.
                await SyncWorkGroupPersonelIntoAsync(workGroups, report, progress).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _workGroupSyncFailed = true;
                report.Warnings.Add("دریافت بخش‌ها از سرور انجام نشد. " + SafeUserMessage(ex));
            }
        }

        /// <summary>
        /// Builds work-group DTOs from local rows, reading only the columns that exist. Rows
        /// without a code are skipped, and the name falls back to the untrimmed code. Any exception
        /// returns the rows gathered so far.
        /// </summary>
        private static List<WebWorkGroupDto> LoadLocalWorkGroupsForSync()
        {
            var list = new List<WebWorkGroupDto>();
            try
            {
                var workGroups = Facad.Facad.workgroupGetAllList();
                if (workGroups == null || workGroups.Tables.Count == 0)
                {
                    return list;
                }

                foreach (DataRow row in workGroups.Tables[0].Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }

                    var code = Convert.ToString(row.Table.Columns.Contains("WG_Code") ? row["WG_Code"] : null);
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        continue;
                    }

                    var deleteDescribtion = row.Table.Columns.Contains("DeleteDescribtion")
                        ? Convert.ToString(row["DeleteDescribtion"])
                        : "";

                    list.Add(new WebWorkGroupDto
                    {
                        Code = code.Trim(),
                        Name = row.Table.Columns.Contains("WG_Name") ? Convert.ToString(row["WG_Name"]) : code,
                        DeleteDescribtion = deleteDescribtion
                    });
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Builds the gate used to skip unchanged data sets. forceFull, an empty catalog or a
        /// failing catalog request all return an empty gate. With an empty gate CanSkip is always
        /// false, and Remember and RememberAll save nothing, so such a run records no hashes.
        /// </summary>
        private async Task<CatalogGate> LoadCatalogGateAsync(string lab, bool forceFull, QcSyncReport report, Action<string> progress)
        {
            var gate = new CatalogGate(lab);
            if (forceFull)
            {
                report.Notes.Add("همگام‌سازی کامل درخواست شد؛ همه داده‌ها از سرور خوانده می‌شوند.");
                return gate;
            }

            try
            {
                ReportProgress(progress, "بررسی تغییرات سرور…");
                var hashes = await _client.GetMasterCatalogHashesAsync().ConfigureAwait(false);
                if (hashes == null || hashes.Count == 0)
                {
                    report.Notes.Add("کاتالوگ تغییرات خالی بود؛ همگام‌سازی کامل انجام می‌شود.");
                    return gate;
                }

                gate.Load(hashes);
                // Counts catalog entries whose hash already matches, only for the note. Entries
                // that Load rejected never match.
                var dsCanSkip = 0;
                foreach (var entry in hashes)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    if (gate.CanSkip(entry.Entity, entry.ScopeKey ?? ""))
                    {
                        dsCanSkip++;
                    }
                }

                if (dsCanSkip > 0)
                {
                    report.Notes.Add(FigmaDigits(dsCanSkip) + " دسته داده بدون تغییر شناسایی شد و دانلود نمی‌شود.");
                }
            }
            catch (Exception ex)
            {
                report.Notes.Add("کاتالوگ تغییرات در دسترس نبود؛ همگام‌سازی کامل انجام می‌شود. (" + SafeUserMessage(ex) + ")");
            }

            return gate;
        }

        /// <summary>
        /// Fetches each active group's personnel two at a time and then persists them one group
        /// after another once every fetch has finished. Groups with a blank code or a non-blank
        /// DeleteDescribtion are left out. Results are stored in completion order, not input order.
        /// </summary>
        private async Task SyncWorkGroupPersonelIntoAsync(List<WebWorkGroupDto> workGroups, QcSyncReport report, Action<string> progress)
        {
            if (workGroups == null || workGroups.Count == 0)
            {
                return;
            }

            var target = new List<WebWorkGroupDto>();
            foreach (var wg in workGroups)
            {
                if (wg == null || string.IsNullOrWhiteSpace(wg.Code))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(wg.DeleteDescribtion))
                {
                    continue;
                }

                target.Add(wg);
            }

            if (target.Count == 0)
            {
                return;
            }

            ReportProgress(progress, "دریافت پرسنل بخش‌ها…");
            var total = target.Count;
            var done = 0;
            var concurrency = 2;
            var gate = new SemaphoreSlim(Math.Max(1, concurrency));
            var tasks = new List<Task>(total);
            var fetched = new List<WorkGroupPersonelFetch>(total);
            var fetchLock = new object();

            foreach (var wg in target)
            {
                var local = wg;
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        try
                        {
                            var token = await _client.GetWorkGroupPersonelListAsync(local.Code).ConfigureAwait(false);
                            int listCount;
                            var listValid = TryCountList(token, out listCount);
                            // listValid separates "valid list, possibly empty" from "not a list".
                            var items = MapWorkGroupPersonel(token, local.Code);
                            // `fetched` is shared by all tasks, so adds go through fetchLock.
                            lock (fetchLock)
                            {
                                fetched.Add(new WorkGroupPersonelFetch
                                {
                                    WorkGroup = local,
                                    ListValid = listValid,
                                    Personel = items
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failed group sets the shared flag, which makes the orchestrator
                            // mark both work-group sets failed.
                            _workGroupSyncFailed = true;
                            lock (report.Warnings)
                            {
                                report.Warnings.Add("دریافت پرسنل بخش «" + (local.Name ?? local.Code) + "» از سرور انجام نشد. " + SafeUserMessage(ex));
                            }
                        }
                    }
                    finally
                    {
                        gate.Release();
                        var n = Interlocked.Increment(ref done);
                        ReportProgress(progress, "پرسنل بخش " + n + " از " + total);
                    }
                }));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);

            ReportProgress(progress, "ذخیره پرسنل بخش‌ها…");
            var attempted = 0;
            foreach (var bundle in fetched)
            {
                if (bundle == null || bundle.WorkGroup == null)
                {
                    continue;
                }

                // A non-list response leaves that group's stored personnel unchanged. A valid
                // empty list is still passed on with replaceAll set.
                if (!bundle.ListValid)
                {
                    report.Warnings.Add("پاسخ سرور برای پرسنل بخش «" + bundle.WorkGroup.Name + "» فهرست نبود؛ پرسنل این بخش تغییر نکرد.");
                    continue;
                }

                var items = bundle.Personel ?? new List<WebWorkGroupPersonelDto>();
                attempted += items.Count;
                _store.PersistWorkGroupPersonel(bundle.WorkGroup.Code, items, replaceAll: true, counts: report.Counts);
            }

            // Counts the items from valid lists that were handed to the store, not rows actually
            // written.
            report.WorkGroupPersonelFromServer = attempted;
        }

        /// <summary>
        /// Downloads, persists and prunes instruments with no exception handling of its own, so
        /// failures reach the caller. Pruning needs a list-shaped response, as with work groups.
        /// </summary>
        private async Task SyncInstrumentsIntoAsync(QcSyncReport report)
        {
            var instrumentToken = await _client.GetInstrumentsAsync().ConfigureAwait(false);
            var instruments = MapInstruments(instrumentToken);
            if (report.Counts == null)
            {
                report.Counts = new SyncPersistResult();
            }

            _store.PersistInstruments(instruments, report.Counts);
            report.InstrumentsFromServer = instruments.Count;

            int instListCount;
            if (TryCountList(instrumentToken, out instListCount))
            {
                var instWarn = _store.RemoveInstrumentsMissingOnServer(instruments, instListCount, report.Counts);
                if (!string.IsNullOrEmpty(instWarn))
                {
                    report.Warnings.Add(instWarn);
                }
            }
            else
            {
                report.Warnings.Add("پاسخ سرور برای تجهیزات فهرست نبود؛ هیچ دستگاهی حذف نشد.");
            }

            if (report.Counts.InstrumentsRestored > 0)
            {
                report.Notes.Add(FigmaDigits(report.Counts.InstrumentsRestored) + " دستگاه که قبلاً حذف شده بود، دوباره در سرور فعال است و برگردانده شد.");
            }
        }

        /// <summary>
        /// Persian display titles for the four API form names. Any other name is returned
        /// unchanged.
        /// </summary>
        private static string FormTitle(string apiForm)
        {
            switch (apiForm)
            {
                case "Biochemistry": return "بیوشیمی";
                case "Hematology": return "هماتولوژی";
                case "Hormone": return "هورمون";
                case "Microbiology": return "میکروب‌شناسی";
                default: return apiForm;
            }
        }

        /// <summary>
        /// Counts local serum-in-lab rows for this lab and form. Single quotes in both values are
        /// doubled before they are concatenated into the SQL. Blank arguments, an empty result or
        /// any error return 0, which makes the caller download the form.
        /// </summary>
        private static int LocalSerumInLabCount(string lab, string formId)
        {
            if (string.IsNullOrWhiteSpace(lab) || string.IsNullOrWhiteSpace(formId))
            {
                return 0;
            }

            try
            {
                var ds = DLSQLC.DLSQLC.sqlselect(
                    "SELECT COUNT(*) FROM SerumControlInLab WHERE SerumControlInLab_LabCode=N'" + lab.Replace("'", "''")
                    + "' AND SerumControlInLab_Form=N'" + formId.Trim().Replace("'", "''") + "'");
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return 0;
                }

                return Convert.ToInt32(ds.Tables[0].Rows[0][0], CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Asks the server for its sync gate result. Only the exact string "6" blocks the sync. If
        /// the request itself throws, the sync goes ahead as not blocked. When blocked, the report
        /// is filled as a fatal, not-completed run and the caller only returns it.
        /// </summary>
        private async Task<bool> BlockedBecauseSystemInactiveAsync(QcSyncReport report, Action<string> progress)
        {
            string gate = "";
            try
            {
                gate = await _client.GetLabSyncGateResultAsync().ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            if (gate != "6")
            {
                return false;
            }

            report.SystemNotActivated = true;
            report.Completed = false;
            report.FatalError = SystemNotActivatedNotice;
            report.FinishedAt = DateTime.Now;
            ReportProgress(progress, "این سیستم در سامانه وب فعال نشده است");
            return true;
        }

        /// <summary>
        /// Recognises the not-activated case by an ordinal substring match of the same phrase that
        /// opens SystemNotActivatedNotice. A null exception gives false.
        /// </summary>
        private static bool IsSystemNotActivated(Exception ex)
        {
            var t = ex?.Message ?? "";
            return t.IndexOf("این سیستم در سامانه وب فعال نشده است", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Turns an exception into text for the report. A message containing "API ", "http",
        /// "traceId" (case-insensitive) or a "{" is replaced by a generic check-connection message,
        /// so a message carrying a JSON body is never shown as is. A null exception or blank
        /// message gives a generic try-again text. Any other message is returned unchanged.
        /// </summary>
        private static string SafeUserMessage(Exception ex)
        {
            if (ex == null)
            {
                return "لطفاً دوباره تلاش کنید.";
            }

            var t = ex.Message ?? "";
            if (t.IndexOf("API ", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("traceId", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf('{') >= 0)
            {
                return "لطفاً اتصال اینترنت و دسترسی سامانه وب را بررسی کنید.";
            }

            return string.IsNullOrWhiteSpace(t) ? "لطفاً دوباره تلاش کنید." : t;
        }

        /// <summary>
        /// Formats counts through the theme's ToPersianDigits helper for Persian notes.
        /// </summary>
        private static string FigmaDigits(int n) => FigmaWindowsTheme.ToPersianDigits(n);

        /// <summary>
        /// Returns true at once when a token exists. Otherwise it shows a modal sign-in dialog
        /// prefilled with the saved user name. Cancelling returns false without a request. The user
        /// name is trimmed, the password is taken as typed, and the entered name is not written
        /// back to settings here.
        /// </summary>
        public async Task<bool> EnsureAuthenticatedInteractiveAsync(IWin32Window owner)
        {
            if (_client.HasToken)
            {
                return true;
            }

            var user = Properties.Settings.Default.ApiUsername;
            var pass = "";
            using (var form = new Form())
            {
                form.Text = "ورود به وب نوآزما";
                form.RightToLeft = RightToLeft.Yes;
                form.RightToLeftLayout = true;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(360, 170);
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                var lblUser = new Label { Text = "نام کاربری وب", Left = 20, Top = 20, Width = 100 };
                var txtUser = new TextBox { Left = 130, Top = 18, Width = 200, Text = user };
                var lblPass = new Label { Text = "رمز عبور", Left = 20, Top = 55, Width = 100 };
                var txtPass = new TextBox { Left = 130, Top = 53, Width = 200, UseSystemPasswordChar = true };
                var btnOk = new Button { Text = "ورود", Left = 230, Top = 110, Width = 100, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "انصراف", Left = 120, Top = 110, Width = 100, DialogResult = DialogResult.Cancel };

                form.Controls.AddRange(new Control[] { lblUser, txtUser, lblPass, txtPass, btnOk, btnCancel });
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;

                if (form.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }

                user = txtUser.Text.Trim();
                pass = txtPass.Text;
            }

            // ConfigureAwait(true) resumes on the UI context so the failure MessageBox is shown
            // with the owner window on the UI thread.
            var ok = await _client.SignInAsync(user, pass).ConfigureAwait(true);
            if (!ok)
            {
                MessageBox.Show(owner, "ورود به وب ناموفق بود.", "همگام‌سازی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return ok;
        }

        /// <summary>
        /// Maps work groups, keeping rows that have both code and name. Duplicates are matched by
        /// trimmed code, ignoring case, and the first one wins. The lab code and delete description
        /// are each tried under several key spellings.
        /// </summary>
        internal static List<WebWorkGroupDto> MapWorkGroups(JToken token)
        {
            var list = new List<WebWorkGroupDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object) continue;
                var code = Str(row, "WG_Code", "wg_Code", "code", "Code");
                var name = Str(row, "WG_Name", "wg_Name", "name", "Name");
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (!seen.Add(code.Trim()))
                {
                    continue;
                }

                list.Add(new WebWorkGroupDto
                {
                    Code = code.Trim(),
                    Name = name.Trim(),
                    LabCode = Str(row, "Laboratory_Code", "laboratory_Code", "laboratoryCode", "WG_LabCode", "wg_LabCode", "labCode"),
                    DeleteDescribtion = Str(
                        row,
                        "DeleteDescribtion",
                        "deleteDescribtion",
                        "DeleteDescription",
                        "deleteDescription")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps one group's personnel list. Rows are deduplicated by trimmed national code,
        /// ignoring case, within this response. A row without a group code takes the code of the
        /// group that was requested.
        /// </summary>
        internal static List<WebWorkGroupPersonelDto> MapWorkGroupPersonel(JToken token, string workGroupCode)
        {
            var list = new List<WebWorkGroupPersonelDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var defaultWg = (workGroupCode ?? "").Trim();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var meliCode = Str(row, "PersonnelMeliCode", "personnelMeliCode", "Personel_MeliCode", "personel_MeliCode", "WGPersonel_Pcode", "wgPersonel_Pcode");
                if (string.IsNullOrWhiteSpace(meliCode))
                {
                    continue;
                }

                if (!seen.Add(meliCode.Trim()))
                {
                    continue;
                }

                var wgCode = Str(row, "WorkGroupCode", "workGroupCode", "WGCode", "wgCode", "WG_Code", "wg_Code");
                if (string.IsNullOrWhiteSpace(wgCode))
                {
                    wgCode = defaultWg;
                }

                list.Add(new WebWorkGroupPersonelDto
                {
                    WorkGroupCode = wgCode.Trim(),
                    LabCode = Str(row, "WorkGroupLabCode", "workGroupLabCode", "WGLabCode", "wgLabCode", "WG_LabCode", "wg_LabCode", "labCode"),
                    PersonnelMeliCode = meliCode.Trim(),
                    PersonnelName = Str(row, "PersonnelName", "personnelName", "PersonelName", "personelName"),
                    RoleTitle = Str(row, "RoleTitle", "roleTitle", "WGPersonnelSemat", "wgPersonnelSemat", "WGPersonel_Semat", "wgPersonel_Semat")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps instruments, keeping any row with a code. Codes are neither trimmed nor
        /// deduplicated. When the station is blank but a group name is given, the station is looked
        /// up locally by group name and lab for each such row. A failed lookup leaves the station
        /// blank.
        /// </summary>
        internal static List<WebInstrumentDto> MapInstruments(JToken token)
        {
            var list = new List<WebInstrumentDto>();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object) continue;
                var code = Str(row, "Instrument_Code", "code");
                if (string.IsNullOrWhiteSpace(code)) continue;
                var workGroupName = Str(row, "WG_Name", "wg_Name", "wgName");
                var station = Str(row, "Instrument_Station", "station");
                if (string.IsNullOrWhiteSpace(station) && !string.IsNullOrWhiteSpace(workGroupName))
                {
                    try
                    {
                        station = Facad.Facad.workgroupGetCodebyName(workGroupName, SafeLabCode());
                    }
                    catch
                    {
                    }
                }

                list.Add(new WebInstrumentDto
                {
                    Code = code,
                    SerialNo = Str(row, "Instrument_SerialNo", "serialNo"),
                    Type = Str(row, "Instrument_Type", "type"),
                    Name = Str(row, "Instrument_Name", "name"),
                    AliasName = Str(row, "Instrument_AliasName", "aliasName"),
                    Model = Str(row, "Instrument_Model", "model"),
                    Recognition = Str(row, "Instrument_Recognition", "recognition"),
                    Company = Str(row, "Instrument_Company", "company"),
                    Country = Str(row, "Instrument_Country", "country"),
                    Price = Str(row, "Instrument_Price", "price"),
                    TreatyCompany = Str(row, "Instrument_TreatyCompany", "treatyCompany"),
                    TcTel = Str(row, "Instrument_TC_Tel", "tcTel", "instrument_TC_Tel"),
                    SupportCompany = Str(row, "Instrument_SuportCompany", "Instrument_SupportCompany", "supportCompany"),
                    ScTel = Str(row, "Instrument_SC_Tel", "scTel", "instrument_SC_Tel"),
                    Warranty = Str(row, "Instrument_Warranty", "warranty"),
                    WPeriod = Str(row, "Instrument_WPeriod", "wPeriod"),
                    Support = Str(row, "Instrument_Support", "support"),
                    SPeriod = Str(row, "Instrument_SPeriod", "sPeriod"),
                    Calibration = Str(row, "Instrument_Calibration", "calibration"),
                    Voltage = Str(row, "Instrument_Voltage", "voltage"),
                    Ampere = Str(row, "Instrument_Ampere", "ampere"),
                    Volume = Str(row, "Instrument_Volume", "volume"),
                    Scale = Str(row, "Instrument_Scale", "scale"),
                    BranchCount = Str(row, "Instrument_BranchCount", "branchCount"),
                    BranchRadius = Str(row, "Instrument_BranchRadius", "branchRadius"),
                    InstrumentRelated = Str(row, "Instrument_InstrumentRelated", "instrumentRelated"),
                    Station = station,
                    DocumentId = Str(row, "Instrument_DocumentID", "Instrument_DocumentId", "documentId"),
                    BuyDate = Str(row, "Instrument_BuyDate", "buyDate"),
                    EnterDate = Str(row, "Instrument_EnterDate", "enterDate"),
                    Condition = Str(row, "Instrument_Condition", "condition"),
                    Installer = Str(row, "Instrument_Installer", "installer"),
                    InstallerTel = Str(row, "Instrument_InstallerTel", "installerTel"),
                    InstallDate = Str(row, "Instrument_InstallDate", "installDate"),
                    WorkedDate = Str(row, "Instrument_WorkedDate", "workedDate"),
                    Special = Str(row, "Instrument_Special", "special"),
                    Description = Str(row, "Instrument_Describtion", "Instrument_Description", "description"),
                    WorkGroupName = workGroupName,
                    InsTypeNameFa = Str(row, "InsType_NameFa", "insType_NameFa", "insTypeNameFa"),
                    LaboratoryCode = Str(row, "Laboratory_Code", "Instrument_LabCode", "laboratoryCode", "labCode")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps the serums of one form. Serial and company are required, and a blank form takes
        /// formId. Duplicates are matched by serial|company|form, ignoring case, and the first one
        /// wins. Blank name, type, level and SD get fixed defaults (the serial, "N", "1", "2").
        /// Values stay untrimmed; the LWW merge trims serial and company. Tests start empty and are
        /// filled later.
        /// </summary>
        internal static List<WebSerumDto> MapSerumsInLab(JToken token, string formId)
        {
            var list = new List<WebSerumDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object) continue;
                var serial = Str(row, "SerumControl_Serial", "serumControl_Serial", "serial");
                var company = Str(row, "SerumControl_Company", "serumControl_Company", "company");
                var name = Str(row, "SerumControl_Name", "serumControl_Name", "name");
                var type = Str(row, "SerumControl_Type", "serumControl_Type");
                var level = Str(row, "SerumControl_Level", "serumControl_Level");
                var sd = Str(row, "SerumControl_SD", "serumControl_SD");
                var form = Str(row, "SerumControl_Form", "serumControl_Form");
                if (string.IsNullOrWhiteSpace(form)) form = formId;
                var description = Str(row, "SerumControl_Description", "Description", "description");
                var startDate = Str(row, "SerumControlInLab_StartDate", "serumControlInLab_StartDate", "startDate");
                var endDate = Str(row, "SerumControlInLab_EndDate", "serumControlInLab_EndDate", "endDate");
                var isDefault = Bool(row, "SerumControlInLab_Defualt", "serumControlInLab_Defualt", "default");
                var state = Str(row, "SerumControlInLab_State", "serumControlInLab_State", "state");
                var addedByUserId = Str(row, "SerumControlInLab_AddedByUserId", "serumControlInLab_AddedByUserId", "addedByUserId");
                var addedByName = Str(row, "SerumControlInLab_AddedByName", "serumControlInLab_AddedByName", "addedByName");
                var addedAt = Str(row, "SerumControlInLab_AddedAt", "serumControlInLab_AddedAt", "addedAt");
                if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(company))
                {
                    continue;
                }

                var key = serial + "|" + company + "|" + form;
                if (!seen.Add(key))
                {
                    continue;
                }

                list.Add(new WebSerumDto
                {
                    Serial = serial,
                    Name = string.IsNullOrWhiteSpace(name) ? serial : name,
                    Company = company,
                    Type = string.IsNullOrWhiteSpace(type) ? "N" : type,
                    Level = string.IsNullOrWhiteSpace(level) ? "1" : level,
                    Sd = string.IsNullOrWhiteSpace(sd) ? "2" : sd,
                    Description = description,
                    FormId = form,
                    StartDate = startDate,
                    EndDate = endDate,
                    Default = isDefault,
                    State = state,
                    AddedByUserId = addedByUserId,
                    AddedByName = addedByName,
                    AddedAt = addedAt,
                    Tests = new List<WebSerumTestDto>()
                });
            }

            return list;
        }

        /// <summary>
        /// Maps a serum's tests, keeping rows that have both a test code and a method. A missing,
        /// unparseable or negative order is replaced by the number of rows accepted so far. If the
        /// second of three accepted rows lacks an order, it gets 1. An active key that is present
        /// but blank counts as inactive, because HasBool finds the key while Bool reads "".
        /// </summary>
        internal static List<WebSerumTestDto> MapSerumInLabTests(JToken token)
        {
            var list = new List<WebSerumTestDto>();
            var fallbackOrder = 0;
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var testCode = Str(row, "SerumControlTest_TestCode", "serumControlTest_TestCode", "testCode");
                var metude = Str(row, "SerumControlTest_Metude", "serumControlTest_Metude", "metude");
                if (string.IsNullOrWhiteSpace(testCode) || string.IsNullOrWhiteSpace(metude))
                {
                    continue;
                }

                var order = Int(row, "SerumControlInLabTest_Order", "serumControlInLabTest_Order", "order");
                if (order < 0)
                {
                    order = fallbackOrder;
                }

                var hasActive = HasBool(row, "SerumControlTest_Active", "serumControlTest_Active", "active");
                var active = Bool(row, "SerumControlTest_Active", "serumControlTest_Active", "active");
                if (!hasActive)
                {
                    // مشخص نبودن فعال/غیرفعال — پیش‌فرض فعال
                    active = true;
                }

                list.Add(new WebSerumTestDto
                {
                    TestCode = testCode,
                    Metude = metude,
                    Unit = Str(row, "SerumControlTest_Unit", "serumControlTest_Unit", "unit"),
                    Target = Str(row, "SerumControlTest_Target", "serumControlTest_Target", "target"),
                    Min = Str(row, "SerumControlTest_Min", "serumControlTest_Min", "min"),
                    Max = Str(row, "SerumControlTest_Max", "serumControlTest_Max", "max"),
                    Sd2 = Str(row, "SerumControlTest_2SD", "serumControlTest_2SD", "sd2"),
                    Cv = Str(row, "SerumControlTest_CV", "serumControlTest_CV", "cv"),
                    Bias = Str(row, "SerumControlTest_Bias", "serumControlTest_Bias", "bias"),
                    Active = active,
                    Order = order
                });
                fallbackOrder++;
            }

            return list;
        }

        /// <summary>
        /// Maps roles that have both an id and a name. Permissions are read from any of four key
        /// spellings. Object entries give their id field, and scalar entries are used through their
        /// string form, so a list of plain numbers and a list of objects both yield ids.
        /// </summary>
        internal static List<WebRoleDto> MapRoles(JToken token)
        {
            var list = new List<WebRoleDto>();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var roleId = Str(row, "Role_id", "role_id", "roleId", "id");
                var name = Str(row, "Role_Name", "role_Name", "roleName", "name");
                if (string.IsNullOrWhiteSpace(roleId) || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var permissionIds = new List<string>();
                var permissionsToken = row["permisionList"]
                                       ?? row["permissionList"]
                                       ?? row["PermisionList"]
                                       ?? row["PermissionList"];
                foreach (var permission in AsArray(permissionsToken))
                {
                    if (permission == null)
                    {
                        continue;
                    }

                    if (permission.Type == JTokenType.Object)
                    {
                        var pid = Str(permission, "PermissionID", "permissionID", "permissionId", "id");
                        if (!string.IsNullOrWhiteSpace(pid))
                        {
                            permissionIds.Add(pid);
                        }
                    }
                    else if (permission.Type != JTokenType.Null)
                    {
                        var raw = permission.ToString();
                        if (!string.IsNullOrWhiteSpace(raw))
                        {
                            permissionIds.Add(raw);
                        }
                    }
                }

                list.Add(new WebRoleDto
                {
                    RoleId = roleId,
                    LabCode = Str(row, "Role_LabCode", "role_LabCode", "roleLabCode", "labCode"),
                    Name = name,
                    PermissionIds = permissionIds
                });
            }

            return list;
        }

        /// <summary>
        /// Maps user-role links that have both a user name and a role id, with no deduplication.
        /// </summary>
        internal static List<WebUserInRoleDto> MapUserInRoles(JToken token)
        {
            var list = new List<WebUserInRoleDto>();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var userName = Str(row, "UserRole_UserName", "userRole_UserName", "UserName", "userName", "username");
                var roleId = Str(row, "UserRole_RoleId", "userRole_RoleId", "RoleId", "roleId", "RoleID");
                if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(roleId))
                {
                    continue;
                }

                list.Add(new WebUserInRoleDto
                {
                    UserName = userName,
                    RoleId = roleId,
                    LabCode = Str(row, "UserRole_LabCode", "userRole_LabCode", "LabCode", "labCode")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps users keyed by national code. Duplicates are compared untrimmed and ignoring case,
        /// and the first wins. The password is taken from the first non-blank of several key
        /// spellings.
        /// </summary>
        internal static List<WebPersonelDto> MapPersonels(JToken token)
        {
            var list = new List<WebPersonelDto>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var meliCode = Str(row, "Person_MeliCode", "person_MeliCode", "Personel_MeliCode", "meliCode", "MeliCode");
                if (string.IsNullOrWhiteSpace(meliCode) || !seen.Add(meliCode))
                {
                    continue;
                }

                list.Add(new WebPersonelDto
                {
                    MeliCode = meliCode,
                    FirstName = Str(row, "Person_Name", "person_Name", "firstName", "FirstName"),
                    LastName = Str(row, "Person_LName", "person_LName", "lastName", "LastName"),
                    Mobile = Str(row, "Person_Mobail", "person_Mobail", "mobile", "Mobile"),
                    Password = Str(row, "Person_Pass", "person_Pass", "Personel_AndroidPass", "androidPass", "password", "Password")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps instrument-worker assignments, keeping only rows that have worker, instrument and
        /// personnel codes.
        /// </summary>
        internal static List<WebIWorkerDto> MapIWorkers(JToken token)
        {
            var list = new List<WebIWorkerDto>();
            foreach (var row in AsArray(token))
            {
                if (row == null || row.Type != JTokenType.Object)
                {
                    continue;
                }

                var code = Str(row, "IWorker_Code", "iWorker_Code", "code");
                var instrumentCode = Str(row, "IWorker_ICode", "iWorker_ICode", "instrumentCode", "Instrument_Code");
                var personelCode = Str(row, "IWorker_PersonelCode", "iWorker_PersonelCode", "personelCode", "Personel_MeliCode");
                if (string.IsNullOrWhiteSpace(code)
                    || string.IsNullOrWhiteSpace(instrumentCode)
                    || string.IsNullOrWhiteSpace(personelCode))
                {
                    continue;
                }

                list.Add(new WebIWorkerDto
                {
                    Code = code,
                    InstrumentCode = instrumentCode,
                    PersonelCode = personelCode,
                    IsMaster = Str(row, "IWorker_ISMaster", "iWorker_ISMaster", "isMaster", "userType"),
                    StartDate = Str(row, "IWorker_StartDate", "iWorker_StartDate", "startDate"),
                    EndDate = Str(row, "IWorker_EndDate", "iWorker_EndDate", "endDate"),
                    LabCode = Str(row, "IWorker_LabCode", "iWorker_LabCode", "labCode", "Laboratory_Code")
                });
            }

            return list;
        }

        /// <summary>
        /// True only when the token is an array or an object holding a "Data"/"data" array, giving
        /// its raw element count. Callers use it as the guard before any removal, so a response of
        /// any other shape never deletes local rows.
        /// </summary>
        private static bool TryCountList(JToken token, out int count)
        {
            count = 0;
            if (token == null)
            {
                return false;
            }

            JArray arr = null;
            if (token.Type == JTokenType.Array)
            {
                arr = (JArray)token;
            }
            else if (token.Type == JTokenType.Object)
            {
                arr = token["Data"] as JArray ?? token["data"] as JArray;
            }

            if (arr == null)
            {
                return false;
            }

            count = arr.Count;
            return true;
        }

        /// <summary>
        /// Unlike TryCountList, a lone object without a Data wrapper is treated as a one-row list.
        /// This lets the Map methods accept single-object responses that would never trigger
        /// removals.
        /// </summary>
        private static IEnumerable<JToken> AsArray(JToken token)
        {
            if (token == null) return Enumerable.Empty<JToken>();
            if (token.Type == JTokenType.Array) return (JArray)token;
            // پوشش wrapperهای متداول: {"Data":[...]} و {"data":[...]}
            if (token["Data"] is JArray dataArray) return dataArray;
            if (token["data"] is JArray dataLowerArray) return dataLowerArray;
            // اگر آبجکت تکی برگردد، به صورت آرایه یک‌عنصری پردازش شود
            if (token.Type == JTokenType.Object) return new[] { token };
            return Enumerable.Empty<JToken>();
        }

        /// <summary>
        /// Returns the first non-blank value among the given names and their case variants, tried
        /// in argument order. JSON numbers and booleans come back through ToString, for example
        /// "True". Returns "" rather than null when nothing matches.
        /// </summary>
        private static string Str(JToken row, params string[] names)
        {
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // JObject lookups are case-sensitive, so each name is also tried in lower-camel
                // and Pascal form.
                foreach (var key in NameCandidates(name))
                {
                    var token = row[key];
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    var value = token.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// True when any candidate key is present with a non-null value, even an empty string.
        /// </summary>
        private static bool HasBool(JToken row, params string[] names)
        {
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                foreach (var key in NameCandidates(name))
                {
                    var token = row[key];
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts "1"/"0" and anything bool.TryParse understands, such as "true" or "True" from a
        /// JSON boolean. Missing or other text gives false.
        /// </summary>
        private static bool Bool(JToken row, params string[] names)
        {
            var s = Str(row, names);
            if (string.IsNullOrWhiteSpace(s))
            {
                return false;
            }

            if (s == "1")
            {
                return true;
            }

            if (s == "0")
            {
                return false;
            }

            return bool.TryParse(s, out var b) && b;
        }

        /// <summary>
        /// Returns -1 when the value is missing or not an integer. Parsing uses the current
        /// culture.
        /// </summary>
        private static int Int(JToken row, params string[] names)
        {
            return int.TryParse(Str(row, names), out var n) ? n : -1;
        }

        /// <summary>
        /// Yields the name, then its lower-first and upper-first forms when they differ. "WG_Code"
        /// yields "WG_Code" and "wG_Code". A one-letter name yields itself plus its lower and upper
        /// case.
        /// </summary>
        private static IEnumerable<string> NameCandidates(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                yield break;
            }

            yield return name;
            if (name.Length == 1)
            {
                yield return name.ToLowerInvariant();
                yield return name.ToUpperInvariant();
                yield break;
            }

            var lower = char.ToLowerInvariant(name[0]) + name.Substring(1);
            var pascal = char.ToUpperInvariant(name[0]) + name.Substring(1);
            if (!string.Equals(lower, name, StringComparison.Ordinal))
            {
                yield return lower;
            }

            if (!string.Equals(pascal, name, StringComparison.Ordinal))
            {
                yield return pascal;
            }
        }

        /// <summary>
        /// Falls back to a fixed literal code when the local lookup throws or returns blank, so
        /// lab-scoped calls always get a value.
        /// </summary>
        private static string SafeLabCode()
        {
            try
            {
                var labCode = Facad.Facad.GetLabCode();
                if (!string.IsNullOrWhiteSpace(labCode))
                {
                    return labCode;
                }
            }
            catch
            {
            }

            return "1004";
        }

        /// <summary>
        /// Decides which data sets can be skipped for this lab by comparing the server's catalog
        /// hashes with the hashes saved in QcMasterSyncCatalogStore. It also records new hashes
        /// after successful downloads. Keys combine entity and scope, and both are trimmed.
        /// </summary>
        private sealed class CatalogGate
        {
            private readonly string _lab;
            /// <summary>
            /// Server catalog entries by key. Only entries that passed Load's checks are here, so
            /// CanSkip and Remember ignore anything else.
            /// </summary>
            private readonly Dictionary<string, CatalogHashEntry> _hub = new Dictionary<string, CatalogHashEntry>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys of sets that failed this run. Only RememberAll consults this set; Remember
            /// saves regardless of it.
            /// </summary>
            private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public CatalogGate(string lab)
            {
                _lab = lab ?? "";
            }

            public void MarkFailed(string entity, string scopeKey = "")
            {
                _failed.Add(Key(entity, scopeKey));
            }

            /// <summary>
            /// Replaces the loaded entries. Entries with a blank entity, a blank hash or a negative
            /// row count are dropped. A later duplicate key overwrites an earlier one.
            /// </summary>
            public void Load(IEnumerable<CatalogHashEntry> entries)
            {
                _hub.Clear();
                if (entries == null)
                {
                    return;
                }

                foreach (var e in entries)
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.Entity))
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(e.ContentHash) || e.RowCount < 0)
                    {
                        continue;
                    }

                    _hub[Key(e.Entity, e.ScopeKey)] = e;
                }
            }

            /// <summary>
            /// False when the server listed no usable hash for the key. Otherwise true when
            /// QcMasterSyncCatalogStore.Matches accepts the server hash for this lab, entity and
            /// scope.
            /// </summary>
            public bool CanSkip(string entity, string scopeKey = "")
            {
                if (!_hub.TryGetValue(Key(entity, scopeKey), out var hub) || hub == null)
                {
                    return false;
                }

                return QcMasterSyncCatalogStore.Matches(_lab, entity, scopeKey ?? "", hub.ContentHash);
            }

            /// <summary>
            /// Saves the server hash and row count for one key. Keys the server did not list are
            /// ignored.
            /// </summary>
            public void Remember(string entity, string scopeKey = "")
            {
                if (!_hub.TryGetValue(Key(entity, scopeKey), out var hub) || hub == null)
                {
                    return;
                }

                QcMasterSyncCatalogStore.Save(_lab, entity, scopeKey ?? "", hub.ContentHash, hub.RowCount);
            }

            /// <summary>
            /// Saves every loaded entry that was not marked failed, including entities this service
            /// never touched during the run and ones already saved by Remember.
            /// </summary>
            public void RememberAll()
            {
                foreach (var e in _hub.Values)
                {
                    if (e == null || string.IsNullOrWhiteSpace(e.ContentHash))
                    {
                        continue;
                    }

                    if (_failed.Contains(Key(e.Entity, e.ScopeKey)))
                    {
                        continue;
                    }

                    QcMasterSyncCatalogStore.Save(_lab, e.Entity, e.ScopeKey ?? "", e.ContentHash, e.RowCount);
                }
            }

            private static string Key(string entity, string scope)
            {
                // The unit-separator character keeps entity and scope apart, so ("AB","C") and
                // ("A","BC") get different keys.
                return (entity ?? "").Trim() + "\u001F" + (scope ?? "").Trim();
            }
        }

        /// <summary>
        /// Result of one group's personnel fetch, held until every fetch has finished and the
        /// results are persisted in sequence.
        /// </summary>
        private sealed class WorkGroupPersonelFetch
        {
            public WebWorkGroupDto WorkGroup;
            public bool ListValid;
            public List<WebWorkGroupPersonelDto> Personel;
        }

        /// <summary>
        /// Key lookup ignores case. The serum loop in SyncMasterDataAsync visits all four entries,
        /// and the LWW note compares the error count with this count.
        /// </summary>
        private static readonly Dictionary<string, string> ApiFormToLocalId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Biochemistry", "1" },
            { "Hematology", "2" },
            { "Hormone", "3" },
            { "Microbiology", "4" }
        };
    }
}

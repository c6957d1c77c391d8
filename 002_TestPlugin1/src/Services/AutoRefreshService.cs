/*
 * Collapses bursts of AutoCAD document activity into single calls of the refresh callback. Attach
 * subscribes to the document manager's activated, created and destroyed events and to the active
 * document's command ended, cancelled and failed events. Every one of these restarts a 350 ms
 * timer, and the callback runs once, on the first tick after activity stops. At most one document
 * and its database are tracked at a time, and handlers move when the active document changes.
 * Detach undoes the subscriptions and drops any pending refresh; a flag makes repeated Attach or
 * Detach calls no-ops.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ExportSolidPlugin.Services
{
    public class AutoRefreshService
    {
        private readonly Action _onRefresh;
        private bool _attached;
        private Document? _doc;
        private Database? _db;
        /// <summary>
        /// A Windows Forms timer, so Tick is raised on the UI thread's message loop rather than a
        /// pool thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _debounceTimer;

        public AutoRefreshService(Action onRefresh)
        {
            _onRefresh = onRefresh;
            _debounceTimer = new System.Windows.Forms.Timer { Interval = 350 };
            _debounceTimer.Tick += (_, __) =>
            {
                // Stopping first makes the timer one-shot; without it the callback would repeat
                // every 350 ms until the next trigger.
                _debounceTimer.Stop();
                // Any exception from the callback is swallowed, so a failing refresh never escapes
                // the timer event.
                try
                {
                    _onRefresh?.Invoke();
                }
                catch
                {
                }
            };
        }

        public void Attach()
        {
            if (_attached) return;
            _attached = true;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnDocCreated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed += OnDocDestroyed;

            // Hook current doc + db
            HookFromActiveDoc();
            
            // Initial trigger
            TriggerRefresh();
        }

        public void Detach()
        {
            if (!_attached) return;
            _attached = false;
            // Stopping here cancels a refresh that was queued just before detaching.
            _debounceTimer.Stop();

            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocActivated;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= OnDocCreated;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed -= OnDocDestroyed;
            }
            catch { }

            UnhookDoc();
            UnhookDb();
        }

        private void OnDocActivated(object? sender, DocumentCollectionEventArgs e)
        {
            HookFromActiveDoc();
            TriggerRefresh();
        }

        private void OnDocCreated(object? sender, DocumentCollectionEventArgs e)
        {
            HookFromActiveDoc();
            TriggerRefresh();
        }

        private void OnDocDestroyed(object? sender, DocumentDestroyedEventArgs e)
        {
            HookFromActiveDoc();
            // After the last document closes, HookFromActiveDoc returns early and still holds the
            // destroyed document, so its handlers and references are dropped here.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                UnhookDoc();
                UnhookDb();
            }
            TriggerRefresh();
        }

        private void HookFromActiveDoc()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The same document is already hooked; returning keeps each command handler subscribed
            // only once.
            if (ReferenceEquals(doc, _doc)) return;

            // The previous document's handlers are removed before switching, so only the active
            // document drives refreshes.
            UnhookDoc();
            _doc = doc;

            try
            {
                // All three command outcomes share one handler, so a refresh follows any command
                // whether it ended, was cancelled or failed.
                _doc.CommandEnded += OnCommandEnded;
                _doc.CommandCancelled += OnCommandEnded;
                _doc.CommandFailed += OnCommandEnded;
            }
            catch { }

            HookDbFromDoc(_doc);
        }

        private void HookDbFromDoc(Document? doc)
        {
            if (doc == null) return;

            var db = doc.Database;
            if (ReferenceEquals(db, _db)) return;

            UnhookDb();
            _db = db;
        }



        private void UnhookDoc()
        {
            if (_doc == null) return;

            try
            {
                _doc.CommandEnded -= OnCommandEnded;
                _doc.CommandCancelled -= OnCommandEnded;
                _doc.CommandFailed -= OnCommandEnded;
            }
            catch { }

            _doc = null;
        }

        private void UnhookDb()
        {
            // No database events are subscribed, so unhooking only forgets the reference.
            _db = null;
        }

        private void OnCommandEnded(object? sender, CommandEventArgs e)
        {
            TriggerRefresh();
        }

        private void TriggerRefresh()
        {
            // Stop then Start resets the countdown: triggers 100 ms apart give one callback 350 ms
            // after the last of them.
            if (_debounceTimer.Enabled) _debounceTimer.Stop();
            _debounceTimer.Start();
        }
    }
}

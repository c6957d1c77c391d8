/*
 * Owns the plug-in's floating window. It builds the palette control over a state store, wires
 * automatic refresh and a twelve-hour license check, and creates a low-flicker form that hosts the
 * palette when it is first needed. ShowOrFocus creates the form through EnsureCreated and shows it
 * owned by the AutoCAD main window when that handle is available. GetDialogOwner hands out the
 * same form as a parent for dialogs. Closing the form disposes the whole service, which stops the
 * timer, detaches auto refresh and releases the form.
 */
using System;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using WinFormsColor = System.Drawing.Color;

using WinFormsPoint = System.Drawing.Point;
using WinFormsSize = System.Drawing.Size;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AutoCADWindow = Autodesk.AutoCAD.Windows.Window;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;

namespace ExportSolidPlugin.Services.Main
{
    internal sealed class PaletteHostService : IDisposable
    {
        private readonly StateStore _state;
        private readonly ExportSolidPalette _ui;
        private readonly AutoRefreshService _auto;
        private PaletteHostService.SmoothForm? _floatingHost;

        /// <summary>
        /// The form is double-buffered and composited to cut flicker while the palette redraws.
        /// Auto-scaling is off because pixel sizes are already scaled by hand through Sc.
        /// </summary>
        private sealed class SmoothForm : Form
        {
            public SmoothForm()
            {
                DoubleBuffered = true;
                SetStyle(
                    ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.AllPaintingInWmPaint,
                    true);

                AutoScaleMode = AutoScaleMode.None;
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;

                    // Use compositor buffering to reduce full redraw flicker
                    cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                    cp.Style |= 0x02000000;   // WS_CLIPCHILDREN

                    return cp;
                }
            }
        }

        // ── DPI scale helper ──────────────────────────────────────────────
        private static float GetDpiScale()
        {
            try
            {
                // nint.Zero = entire screen DC
                using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                return g.DpiX / 96f;
            }
            catch { return 1f; }
        }
        /// <summary>
        /// Scales a pixel size by the DPI factor and leaves it unchanged when the factor is within
        /// 0.01 of 1. For example, 144 DPI gives 1.5, so Sc(480) returns 720. The DPI is read again
        /// on every call.
        /// </summary>
        private static int Sc(int px)
        {
            float s = GetDpiScale();
            return Math.Abs(s - 1f) < 0.01f ? px : (int)Math.Round(px * s);
        }
        // ─────────────────────────────────────────────────────────────────
        private readonly System.Windows.Forms.Timer _licenseTimer;
        public bool IsDisposed { get; private set; }

        public PaletteHostService()
        {
            _state = new StateStore();
            _ui = new ExportSolidPalette(_state);

            // Refresh errors are logged and swallowed, so an exception from the palette never
            // escapes into whatever event the refresh service hooks.
            _auto = new AutoRefreshService(() =>
            {
                try
                {
                    _ui.SafeRefreshFromActiveDrawing();
                }
                catch (Exception ex)
                {
                    Commands.WriteLog("AutoRefresh", ex);
                }
            });

            try
            {
                _auto.Attach();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("AutoRefresh.Attach", ex);
            }

            _licenseTimer = new System.Windows.Forms.Timer();
            // 12 × 60 × 60 × 1000 = 43,200,000 ms, or twelve hours. The first check runs only
            // after a full interval, not at startup.
            _licenseTimer.Interval = 12 * 60 * 60 * 1000;
            _licenseTimer.Tick += (s, e) =>
            {
                try
                {
                    // The check runs off the UI thread. Its own exceptions are swallowed without
                    // logging; the outer catch only covers scheduling the task.
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        try
                        {
                            string email = LicenseManager.GetCachedEmail();
                            if (!string.IsNullOrWhiteSpace(email) && Commands.IsInternetAvailable())
                            {
                                await LicenseManager.CheckLicenseAsync(email);
                            }
                        }
                        catch { }
                    });
                }
                catch (Exception ex)
                {
                    Commands.WriteLog("LicenseTimer", ex);
                }
            };
            _licenseTimer.Start();
        }

        public void EnsureCreated()
        {
            // A live form is reused, and a disposed one is replaced with a new form.
            if (_floatingHost != null && !_floatingHost.IsDisposed)
                return;

            _floatingHost = new PaletteHostService.SmoothForm
            {
                Text = "BIM SOLID",
                StartPosition = FormStartPosition.CenterScreen,
                Size = new WinFormsSize(Sc(480), Sc(800)),
                MinimumSize = new WinFormsSize(Sc(480), Sc(700)),
                MaximumSize = new WinFormsSize(Sc(480), 1073741823),
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox = false,
                ShowIcon = false,
                AutoScaleMode = AutoScaleMode.None
            };

            // Closing the form by any route disposes the service, so the timer and auto-refresh do
            // not outlive the window.
            _floatingHost.FormClosed += (s, e) =>
            {
                try
                {
                    Dispose();
                }
                catch { }
            };

            _ui.Dock = DockStyle.Fill;

            _floatingHost.Controls.Add(_ui);

            _ui.SetExportOwner(_floatingHost);

            try
            {
                // Forcing handle creation makes IsHandleCreated true, so GetDialogOwner can return
                // the form before it has ever been shown.
                _floatingHost.CreateControl();
                _ = _floatingHost.Handle;
            }
            catch { }
        }

        public void ShowOrFocus()
        {
            EnsureCreated();

            // Showing the form with the main window as owner keeps it above that window. If the
            // handle is missing or Show throws, it is shown without an owner.
            if (!_floatingHost!.Visible)
            {
                try
                {
                    var h = AcadApp.MainWindow?.Handle ?? IntPtr.Zero;

                    if (h != IntPtr.Zero)
                        _floatingHost.Show(new Win32Window(h));
                    else
                        _floatingHost.Show();
                }
                catch
                {
                    _floatingHost.Show();
                }
            }

            try
            {
                _floatingHost.Activate();
                _floatingHost.BringToFront();
            }
            catch { }
        }

        public IWin32Window? GetDialogOwner()
        {
            try
            {
                EnsureCreated();

                // Null is returned whenever the form has no usable handle, so callers can fall
                // back to showing dialogs without an owner.
                if (_floatingHost == null || _floatingHost.IsDisposed || !_floatingHost.IsHandleCreated)
                    return null;

                return _floatingHost;
            }
            catch
            {
                return null;
            }
        }

        public void RefreshNowSafe()
        {
            try
            {
                _ui.SafeRefreshFromActiveDrawing();
            }
            catch (Exception ex)
            {
                Commands.WriteLog("RefreshNowSafe", ex);
            }
        }

        /// <summary>
        /// Wraps a raw window handle so it can be passed where WinForms expects an IWin32Window
        /// owner.
        /// </summary>
        private sealed class Win32Window : IWin32Window
        {
            private readonly nint _h;

            public Win32Window(nint h)
            {
                _h = h;
            }

            public nint Handle => _h;
        }

        /// <summary>
        /// The flag is set before any cleanup. Close below raises FormClosed, which calls Dispose
        /// again, and that nested call returns at once. Each step has its own try, so one failure
        /// does not skip the rest.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;

            IsDisposed = true;

            try
            {
                _licenseTimer?.Stop();
                _licenseTimer?.Dispose();
            }
            catch { }

            try
            {
                _auto?.Detach();
            }
            catch { }

            try
            {
                if (_floatingHost != null && !_floatingHost.IsDisposed)
                    _floatingHost.Close();
            }
            catch { }

            try
            {
                _floatingHost?.Dispose();
            }
            catch { }

            _floatingHost = null;
        }
    }
}

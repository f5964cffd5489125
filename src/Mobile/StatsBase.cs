/*
 * Base page that, while visible, calls UpdateStats on a background thread about every Interval
 * milliseconds. After each round it clears IsBusy on the main thread.
 */
using System.Threading;
using Xamarin.Forms;
using Prirenix.Core;

namespace Prirenix.Mobile
{
    public class StatsBase : ContentPage
    {
        protected volatile Thread worker = null;
        protected AutoResetEvent Beat = new AutoResetEvent(false);
        protected int Interval = 5000;

        public StatsBase()
        {
        }

        protected void run()
        {
            while (Thread.CurrentThread == worker)
            {
                UpdateStats();

                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        IsBusy = false;
                    });

                // Waits up to Interval ms; signalling Beat starts the next round early.
                Beat.WaitOne(Interval);
            }
        }

        protected virtual void UpdateStats()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            worker = new Thread(run);
            worker.IsBackground = true;
            worker.Start();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The loop exits after its current wait, or sooner if Beat is signalled.
            worker = null;
        }
    }
}

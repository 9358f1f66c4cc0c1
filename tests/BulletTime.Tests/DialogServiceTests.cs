/*
 * Tests dialog queueing and results, the settings file, the async locking primitives, and the
 * selection-item equality used by the view models. DialogService holds pending modal dialogs and
 * exposes the one to show as CurrentDialog, which DialogVm, built on the same aggregator and
 * service, mirrors. Each ShowModal task completes with the result of whatever closes its dialog.
 * ConfigurationService keeps its settings relative to the current directory, so that test moves
 * into a fresh temporary directory and restores the old one afterwards. The lock tests check
 * first-come hand-over, and that a condition wait releases the lock and misses no notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BulletTime.Model;
using BulletTime.Services;
using BulletTime.ViewModels;
using BulletTime.ViewModels.Dialog;
using Xunit;

namespace BulletTime.Tests
{
	public class DialogServiceTests
	{
		private readonly DialogService _dialogService;
		private readonly DialogVm _dialogVm;

		public DialogServiceTests()
		{
			// Service and view model share one aggregator, so DialogVm sees the service's changes.
			var eventAggregator = TestSession.NewEventAggregator();
			_dialogService = new DialogService(eventAggregator, new DummyLocalizationService());
			_dialogVm = new DialogVm(eventAggregator, _dialogService);
		}

		/// <summary>
		/// The button's result is the message itself, so a click with that result makes the
		/// ShowModal task return the message.
		/// </summary>
		private static DialogService.GenericDialogVm Dialog(string message)
		{
			return new DialogService.GenericDialogVm(DialogType.Information, message, null) { Buttons = { new DialogButton("Ok", message) } };
		}

		/// <summary>
		/// The cast throws if the current dialog is not a GenericDialogVm.
		/// </summary>
		private DialogService.GenericDialogVm Current => (DialogService.GenericDialogVm) _dialogService.CurrentDialog.ViewModel;

		[Fact]
		public async Task ShowsTheHighestPriorityDialogAndReturnsTheClickedResult()
		{
			var low = Dialog("low");
			var lowResult = _dialogService.ShowModal("GenericDialog", low, 1);
			var high = Dialog("high");
			var highResult = _dialogService.ShowModal("GenericDialog", high, 2);
			var later = Dialog("later");
			var laterResult = _dialogService.ShowModal("GenericDialog", later, 1);
			// Priority 2 is shown even though it was queued after low.
			Assert.Same(high, Current);
			Assert.Same(high, _dialogVm.Dialog.ViewModel);

			high.ButtonClickedCommand.Execute(high.Buttons[0].Result);
			Assert.Equal("high", await highResult);
			// Both remaining dialogs have priority 1, and the one queued last is shown first.
			Assert.Same(later, Current);

			// A null result still closes the dialog.
			later.ButtonClickedCommand.Execute(null);
			await laterResult;
			Assert.Same(low, _dialogVm.Dialog.ViewModel);
			low.ButtonClickedCommand.Execute(null);
			Assert.Null(await lowResult);
			// With the queue empty, the view model hides the dialog area.
			Assert.False(_dialogVm.IsDialogVisible);
		}

		[Fact]
		public async Task ConfirmationAndNotificationReturnTheirResults()
		{
			var confirmation = _dialogService.ShowConfirmation("Power off?", null);
			Assert.Equal(DialogType.Confirmation, Current.Type);
			// The second button's result resolves the confirmation to false.
			Current.ButtonClickedCommand.Execute(Current.Buttons[1].Result);
			Assert.False(await confirmation);

			var notification = new NotificationDialogVm("Saving", true);
			// Nothing else is queued, so priority 0 still shows it at once.
			var hidden = _dialogService.ShowModal("Notification", notification, 0);
			// Hide closes the notification from code and supplies the result for the waiting task.
			notification.Hide("saved");
			Assert.Equal("saved", await hidden);
		}

		[Fact]
		public void SettingsReadBackThroughANewService()
		{
			var directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(directory);
			var previous = Environment.CurrentDirectory;
			Environment.CurrentDirectory = directory;
			try
			{
				var writer = new ConfigurationService();
				// The group is stored when it is disposed at the end of the using block.
				using (writer.WriteGroup().Write("Width", 800))
				{
					// With no file yet, a read before the group is stored keeps its writes
					Assert.True(writer.TryReadSetting("Width", out int _));
				}

				writer.WriteSetting("CurrentCulture", "English");
				using (writer.WriteGroup().Write("Width", 800).Write("Title", "Rig"))
				{
				}

				var reader = new ConfigurationService();
				Assert.True(reader.TryReadSetting("CurrentCulture", out string culture));
				Assert.True(reader.TryReadSetting("Width", out int width));
				Assert.True(reader.TryReadSetting("Title", out string title));
				Assert.Equal(new object[] { "English", 800, "Rig" }, new object[] { culture, width, title });
				// Width was stored as an int, so reading it as a string fails rather than
				// converting.
				Assert.False(reader.TryReadSetting("Width", out string _));
				Assert.False(reader.TryReadSetting("Height", out int _));

				// New services that write before they read keep what was saved before
				using (new ConfigurationService().WriteGroup().Write("Width", 640))
				{
				}

				new ConfigurationService().WriteSetting("CurrentCulture", "French");
				var rereader = new ConfigurationService();
				Assert.True(rereader.TryReadSetting("CurrentCulture", out culture));
				Assert.True(rereader.TryReadSetting("Width", out width));
				Assert.True(rereader.TryReadSetting("Title", out title));
				// Width and culture take the new values, while Title, written only by the earlier
				// service, survives.
				Assert.Equal(new object[] { "French", 640, "Rig" }, new object[] { culture, width, title });
			}
			finally
			{
				Environment.CurrentDirectory = previous;
				// The recursive delete also removes the settings file written here.
				Directory.Delete(directory, true);
			}
		}

		[Fact]
		public async Task AsyncLockLetsOneHolderInAtATimeInOrder()
		{
			var asyncLock = new AsyncLock();
			var first = await asyncLock.Lock();
			var second = asyncLock.Lock();
			var third = asyncLock.Lock();
			// The short delay gives a wrongly granted lock time to complete before the check.
			await Task.Delay(10);
			Assert.False(second.IsCompleted);

			first.Dispose();
			// Disposing the first scope hands the lock to the next waiter in queue order.
			var secondScope = await second;
			await Task.Delay(10);
			Assert.False(third.IsCompleted);
			secondScope.Dispose();
			(await third).Dispose();
		}

		[Fact]
		public async Task ConditionalVariableWaitsUntilNotifiedAndTheConditionHolds()
		{
			var asyncLock = new AsyncLock();
			var condition = new AsyncConditionalVariable();
			var ready = false;
			var waiter = Task.Run(async () =>
			{
				using (await asyncLock.Lock())
				{
					// Wait has to release the lock while it waits, or the test's own Lock call
					// below would never complete.
					await condition.Wait(asyncLock, () => ready);
				}
			});
			await Task.Delay(50);

			// This notify arrives while ready is false, so the waiter must recheck the condition
			// and keep waiting.
			condition.NotifyAll();
			await Task.Delay(50);
			Assert.False(waiter.IsCompleted);
			using (await asyncLock.Lock())
			{
				// ready is changed under the lock so the waiter sees the new value when it
				// rechecks.
				ready = true;
			}

			condition.NotifyAll();
			// The delay only bounds the test; the waiter has to be the task that finishes.
			Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(5000)));
		}

		[Fact]
		public async Task ConditionalVariableHearsANotifierThatTakesTheLockAsTheWaiterLetsItGo()
		{
			var asyncLock = new AsyncLock();
			var condition = new AsyncConditionalVariable();
			var ready = false;

			async Task Notify()
			{
				using (await asyncLock.Lock())
				{
					ready = true;
					condition.NotifyAll();
				}
			}

			var waiter = Task.Run(async () =>
			{
				using (await asyncLock.Lock())
				{
					// Queued behind the waiter, the notifier runs as soon as the waiter lets the lock go
					var notifier = Notify();
					await condition.Wait(asyncLock, () => ready);
					// Awaited so any failure in the notifier surfaces in this test.
					await notifier;
				}
			});
			Assert.Same(waiter, await Task.WhenAny(waiter, Task.Delay(5000)));
		}

		[Fact]
		public void SelectionItemsAreEqualByData()
		{
			// Equality uses only the value, so differing labels still compare equal.
			Assert.Equal(new SelectionItemVm<int>(25, "25 fps"), new SelectionItemVm<int>(25, "Twenty-five"));
			Assert.NotEqual(new SelectionItemVm<int>(25, "25 fps"), new SelectionItemVm<int>(50, "25 fps"));
			// A null value must hash and compare without throwing.
			Assert.Contains(new SelectionItemVm<string>(null, "None"), new HashSet<SelectionItemVm<string>> { new SelectionItemVm<string>(null, "Off") });
		}
	}
}

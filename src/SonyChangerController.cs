/*
 * Drives a SonyChanger through multi-step disc operations by keeping one current action and
 * reacting to the changer's completion events. Each public command sets _busy and _currentAction,
 * stores the target slot in tempSlotNum and issues a single changer command. The matching
 * changer_* handler either issues the next command of the sequence (unload then load, unload then
 * eject, contents then insert or eject) or calls FinishedAction and raises the controller's own
 * success or error event. Slot occupancy lives in changer.slot, where index 0 is the loaded
 * position, and loadedDiscSlotNum remembers which slot the loaded disc came from. A new command
 * replaces whatever action and target slot were stored before.
 */
using System;
using System.Windows.Forms;



namespace TotalImport
{
	/// <summary>
	/// manages sonychanger and enforces appropriate steps
	/// </summary>
	public class SonyChangerController
	{
		// available options
		public enum Actions {none, detect, insertfirstavailable, contents, loaddiscforsettings, unloadbeforeloadsettings, unloadbeforeload, ejectloadeddisc, ejectunloadeddisc, unloaddisc, loaddisc, ejectallslots};

		/// <summary>
		/// All the controller's delegates share the (sender, ChangerEventArgs) signature. Each
		/// event is raised only through its matching Fire method, which does nothing when no
		/// handler is attached.
		/// </summary>
		public delegate void BusyEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void CancelledEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void ContentsUpdatedEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void DetectErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void DetectSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void EjectAllSlotsErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void EjectAllSlotsSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void EjectLoadedDiscErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void EjectLoadedDiscSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void GenericErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void InsertDiscErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void InsertDiscSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void LoadDiscSetupErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void LoadDiscSetupSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void LoadedDiscErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void LoadedDiscSuccessEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void ProcessOutputEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void UnloadedDiscErrorEvent(object sender, ChangerEventArgs changerArgs);
		public delegate void UnloadedDiscSuccessEvent(object sender, ChangerEventArgs changerArgs);

		public event DetectSuccessEvent DetectSuccess;
		public event DetectErrorEvent DetectError;
		public event InsertDiscSuccessEvent InsertDiscSuccess;
		public event InsertDiscErrorEvent InsertDiscError;
		public event LoadDiscSetupSuccessEvent LoadDiscSetupSuccess;
		public event LoadDiscSetupErrorEvent LoadDiscSetupError;
		public event EjectLoadedDiscSuccessEvent EjectLoadedDiscSuccess;
		public event EjectLoadedDiscErrorEvent EjectLoadedDiscError;
		public event UnloadedDiscSuccessEvent UnloadedDiscSuccess;
		public event UnloadedDiscErrorEvent UnloadedDiscError;
		public event LoadedDiscSuccessEvent LoadedDiscSuccess;
		public event LoadedDiscErrorEvent LoadedDiscError;
		public event EjectAllSlotsSuccessEvent EjectAllSlotsSuccess;
		public event EjectAllSlotsErrorEvent EjectAllSlotsError;
		public event ContentsUpdatedEvent ContentsUpdated;
		public event ProcessOutputEvent ProcessOutput;
		public event GenericErrorEvent GenericError;
		public event CancelledEvent Cancelled;
		public event BusyEvent Busy;

		/// <summary>
		/// Every changer_* handler branches on this value to decide whether to chain another
		/// command or finish. It is reset to none by FinishedAction and changed mid-sequence by
		/// changer_UnloadSuccess.
		/// </summary>
		private Actions _currentAction;
		private SonyChanger changer;
		/// <summary>
		/// Index into changer.slot for the step in progress. Handlers update that entry only when
		/// it is greater than 0, so 0 means no slot to mark.
		/// </summary>
		private int tempSlotNum; // used commonly among processes
		/// <summary>
		/// Slot the disc now in the loaded position came from. It is set from tempSlotNum on load
		/// success and cleared to 0 on unload success. 0 means the origin is unknown, and
		/// UnloadDisc refuses to run in that case.
		/// </summary>
		private int loadedDiscSlotNum;
		/// <summary>
		/// Set true when a command is issued and cleared only by FinishedAction or by
		/// RetryLastAction's default case.
		/// </summary>
		private bool _busy;
		/// <summary>
		/// Updated only by the detect handlers and exposed through the detected property.
		/// </summary>
		private bool _detected;

		// public properties
		public Actions currentAction
		{
			get {return _currentAction;}
		}

		public bool busy
		{
			get {return _busy;}
		}

		public bool detected
		{
			get {return _detected;}
		}

		/// <summary>
		/// Constructor establishes the SonyChanger and its events
		/// </summary>
		public SonyChangerController()
		{
			// Every changer event is routed to a private handler here, so all changer results pass
			// through the state machine below.
			changer = new SonyChanger();
			changer.InfoSuccess += new SonyChanger.InfoSuccessEvent(changer_InfoSuccess);
			changer.InfoError += new SonyChanger.InfoErrorEvent(changer_InfoError);
			changer.ContentsSuccess += new SonyChanger.ContentsSuccessEvent(changer_ContentsSuccess);
			changer.ContentsError += new SonyChanger.ContentsErrorEvent(changer_ContentsError);
			changer.InsertSuccess += new SonyChanger.InsertSuccessEvent(changer_InsertSuccess);
			changer.InsertError += new SonyChanger.InsertErrorEvent(changer_InsertError);
			changer.LoadSuccess += new SonyChanger.LoadSuccessEvent(changer_LoadSuccess);
			changer.LoadError += new SonyChanger.LoadErrorEvent(changer_LoadError);
			changer.UnloadSuccess +=new SonyChanger.UnloadSuccessEvent(changer_UnloadSuccess);
			changer.UnloadError +=new SonyChanger.UnloadErrorEvent(changer_UnloadError);
			changer.EjectSuccess += new SonyChanger.EjectSuccessEvent(changer_EjectSuccess);
			changer.EjectError += new SonyChanger.EjectErrorEvent(changer_EjectError);
			changer.DetectSuccess += new SonyChanger.DetectSuccessEvent(changer_DetectSuccess);
			changer.DetectError += new SonyChanger.DetectErrorEvent(changer_DetectError);
			changer.GenericError += new SonyChanger.GenericErrorEvent(changer_GenericError);
			changer.Busy += new SonyChanger.BusyEvent(changer_Busy);
			changer.Cancelled += new SonyChanger.CancelledEvent(changer_Cancelled);
			changer.ProcessOutput += new SonyChanger.ProcessOutputEvent(changer_ProcessOutput);
			// Failure to start the changer is thrown to the caller, since at this point no handler
			// can be attached to GenericError yet.
			try
			{
				changer.Init(0);
			}
			catch (Exception ex)
			{
				throw new Exception("Could not initialize changer executible", ex);
			}
		}

		/// <summary>
		/// Every terminal branch calls this before raising its public event. A subscriber that
		/// starts a new command from inside that event therefore keeps its new state instead of
		/// having it wiped afterwards.
		/// </summary>
		private void FinishedAction()
		{
			_busy = false;
			_currentAction = Actions.none;
		}

		////////////////////////////////////////////
		// functions following changer events and firing controller events
		////////////////////////////////////////////

		private void changer_InfoSuccess(object sender, ChangerEventArgs changerArgs)
		{
			// Only ends the action. No controller event is raised for info success.
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: info success");
			FinishedAction();
		}

		private void changer_InfoError(object sender, ChangerEventArgs changerArgs)
		{
			// Info failures surface only as GenericError, with the changer's error text prefixed.
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: info error");
			FinishedAction();
			FireGenericErrorEvent("Info Error: "+changerArgs.error);
		}

		/// <summary>
		/// One contents command serves three actions: insertfirstavailable, ejectallslots and
		/// contents. ContentsUpdated is raised first for all of them, so listeners see fresh slot
		/// data before any follow-up command runs.
		/// </summary>
		private void changer_ContentsSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: contents success");
			FireContentsUpdatedEvent(changerArgs);
			// if we're looking for an available slot, try to insert the disc
			if (_currentAction == Actions.insertfirstavailable)
			{
				// Asks the changer for a free slot other than the one the loaded disc came from,
				// and keeps it in tempSlotNum so that changer_InsertSuccess marks that slot filled.
				tempSlotNum = changer.FirstAvailableSlot(loadedDiscSlotNum);
				// The action stays insertfirstavailable, so changer_InsertSuccess or
				// changer_InsertError will close it.
				changer.CmdInsert(tempSlotNum);
			}
				// if we're ejecting all slots, go for the first filled one
			else if (_currentAction == Actions.ejectallslots)
			{
				// FirstFilledSlot returning 0 is treated as "no filled slot".
				tempSlotNum = changer.FirstFilledSlot();
				// found a slot
				if (tempSlotNum != 0)
				{
					StatusMessage("Ejecting discs");
					changer.CmdEject(tempSlotNum);
				}
					// didn't find one, done
				else
				{
					FinishedAction();
					StatusMessage("No filled slots to eject");
					FireEjectAllSlotsSuccessEvent(changerArgs);
				}
			}
			else if (_currentAction == Actions.contents)
				FinishedAction();
			//otherwise do nothing
		}
		/// <summary>
		/// GenericError is raised for every contents failure. The action-specific error event
		/// follows only when a multi-step action was waiting on the contents.
		/// </summary>
		private void changer_ContentsError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: contents error");
			FireGenericErrorEvent("Contents error: "+changerArgs.error);
			// if we were looking for an available slot, the insert failed
			if (_currentAction == Actions.insertfirstavailable)
			{
				FinishedAction();
				FireInsertDiscErrorEvent(changerArgs);
			}
				// if we were ejecting all slots, that failed
			else if (_currentAction == Actions.ejectallslots)
			{
				FinishedAction();
				FireEjectAllSlotsErrorEvent(changerArgs);
			}
			// if we're updating contents
			else if (_currentAction == Actions.contents)
				FinishedAction();
		}

		/// <summary>
		/// Both branches mark tempSlotNum filled and finish the action. Only an insert started by
		/// InsertDisc also raises InsertDiscSuccess.
		/// </summary>
		private void changer_InsertSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: insert success");
			if (_currentAction == Actions.insertfirstavailable)
			{
				if (tempSlotNum>0)
				{
					changer.slot[tempSlotNum] = true;
					FireContentsUpdatedEvent(changerArgs);
				}
				FinishedAction();
				FireInsertDiscSuccessEvent(changerArgs);
			}
			else
			{
				if (tempSlotNum>0)
				{
					changer.slot[tempSlotNum] = true;
					FireContentsUpdatedEvent(changerArgs);
				}
				FinishedAction();
			}
		}
		/// <summary>
		/// An insert failure outside InsertDisc's sequence is reported as GenericError only.
		/// </summary>
		private void changer_InsertError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: insert error");
			if (_currentAction == Actions.insertfirstavailable)
			{
				FinishedAction();
				FireInsertDiscErrorEvent(changerArgs);
			}
			else
			{
				FinishedAction();
				FireGenericErrorEvent("Insert error: "+changerArgs.error);
			}
		}

		/// <summary>
		/// loadedDiscSlotNum is taken from tempSlotNum before the branch, so it is recorded even in
		/// the unexpected branch. Example: LoadDisc(3) with an empty tray sets tempSlotNum to 3.
		/// Success then clears slot[3], sets slot[0] and loadedDiscSlotNum to 3, and a later
		/// LoadDisc(3) takes the already-loaded shortcut.
		/// </summary>
		private void changer_LoadSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: load success");
			loadedDiscSlotNum = tempSlotNum;
			if (_currentAction == Actions.loaddiscforsettings)
			{
				if (tempSlotNum>0)
				{
					changer.slot[tempSlotNum] = false;
					changer.slot[0] = true;
					FireContentsUpdatedEvent(changerArgs);
				}
				FinishedAction();
				FireLoadDiscSetupSuccessEvent(changerArgs);
			}
			else if (_currentAction == Actions.loaddisc)
			{
				if (tempSlotNum>0)
				{
					changer.slot[tempSlotNum] = false;
					changer.slot[0] = true;
					FireContentsUpdatedEvent(changerArgs);
				}
				FinishedAction();
				FireLoadedDiscSuccessEvent(changerArgs);
			}
			else
				Vellenor.Util.Debugging.Level1("Why are we here?  changer_LoadSuccess called, but no current action.");
		}
		/// <summary>
		/// Failed loads map to LoadDiscSetupError or LoadedDiscError by action, and to GenericError
		/// otherwise. The action is reset in every case.
		/// </summary>
		private void changer_LoadError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: load error");
			if (_currentAction == Actions.loaddiscforsettings)
			{
				FinishedAction();
				FireLoadDiscSetupErrorEvent(changerArgs);
			}
			else if (_currentAction == Actions.loaddisc)
			{
				FinishedAction();
				FireLoadedDiscErrorEvent(changerArgs);
			}
			else
			{
				FinishedAction();
				FireGenericErrorEvent("Load error: "+changerArgs.error);
			}
		}

		/// <summary>
		/// Clears the loaded position and its origin, then either chains the next step or finishes.
		/// The slot marked filled comes from changerArgs.slot, not tempSlotNum, because during
		/// unload-before-load tempSlotNum already holds the slot to load next.
		/// </summary>
		private void changer_UnloadSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: unload success");
			changer.slot[0] = false;
			loadedDiscSlotNum = 0;
			// The slot the disc went back to is marked filled; on unload-before-load tempSlotNum
			// already holds the slot to be loaded next.
			if (changerArgs.slot>0)
				changer.slot[changerArgs.slot] = true;
			FireContentsUpdatedEvent(changerArgs);
			// Example: a disc from slot 2 is loaded and LoadDisc(5) is called. CmdUnload(2)
			// succeeds, slot[2] becomes true, the action becomes loaddisc and CmdLoad(5) follows.
			// changer_LoadSuccess finishes the sequence.
			if (_currentAction == Actions.unloadbeforeloadsettings)
			{
				_currentAction = Actions.loaddiscforsettings;
				changer.CmdLoad(tempSlotNum);
			}
			else if (_currentAction == Actions.unloadbeforeload)
			{
				_currentAction = Actions.loaddisc;
				changer.CmdLoad(tempSlotNum);
			}
			else if (_currentAction == Actions.ejectloadeddisc)
			{
				// Here tempSlotNum is the slot EjectLoadedDisc unloaded into, so the same slot is
				// ejected next.
				_currentAction = Actions.ejectunloadeddisc;
				changer.CmdEject(tempSlotNum);
			}
			else if (_currentAction == Actions.unloaddisc)
			{
				FinishedAction();
				FireUnloadedDiscSuccessEvent(changerArgs);
			}
		}
		/// <summary>
		/// Only a plain UnloadDisc gets UnloadedDiscError. Failures in the middle of
		/// unload-before-load or eject-loaded-disc are reported as GenericError, and the whole
		/// sequence ends.
		/// </summary>
		private void changer_UnloadError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: unload error");
			if (_currentAction == Actions.unloaddisc)
			{
				FinishedAction();
				FireUnloadedDiscErrorEvent(changerArgs);
			}
			else
			{
				FinishedAction();
				FireGenericErrorEvent("Unload error: "+changerArgs.error);
			}
		}

		/// <summary>
		/// tempSlotNum is the slot just ejected and is marked empty before branching. For
		/// ejectallslots this repeats: with slots 1 and 4 filled, slot 1 is ejected and cleared,
		/// FirstFilledSlot gives 4, slot 4 is ejected, then 0 ends the loop with
		/// EjectAllSlotsSuccess.
		/// </summary>
		private void changer_EjectSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: eject success");
			// slot is empty
			if (tempSlotNum > 0)
			{
				changer.slot[tempSlotNum] = false;
				FireContentsUpdatedEvent(changerArgs);
				StatusMessage("Ejected disc from slot "+tempSlotNum);
			}
			if (_currentAction == Actions.ejectunloadeddisc)
			{
				FinishedAction();
				FireEjectLoadedDiscSuccessEvent(changerArgs);
			}
			else if (_currentAction == Actions.ejectallslots)
			{
				tempSlotNum = changer.FirstFilledSlot();
				// found another
				if (tempSlotNum != 0)
					changer.CmdEject(tempSlotNum);
					// didn't find another, done
				else
				{
					FinishedAction();
					FireEjectAllSlotsSuccessEvent(changerArgs);
				}
			}
			else
			{
				Vellenor.Util.Debugging.Level1("Why are we here? changer_EjectSuccess called, but cur action weird?");
				FinishedAction();
			}
		}
		/// <summary>
		/// GenericError is raised before the action-specific error, so subscribers to both see two
		/// events for one failure.
		/// </summary>
		private void changer_EjectError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: eject error");
			FireGenericErrorEvent("Eject error: "+changerArgs.error);
			if (_currentAction == Actions.ejectunloadeddisc)
			{
				FinishedAction();
				FireEjectLoadedDiscErrorEvent(changerArgs);
			}
			else if (_currentAction == Actions.ejectallslots)
			{
				FinishedAction();
				FireEjectAllSlotsErrorEvent(changerArgs);
			}
			else
			{
				Vellenor.Util.Debugging.Level1("Why are we here? changer_EjectFailed called, but cur action weird?");
				FinishedAction();
			}
		}

		/// <summary>
		/// The detected flag is set before the action ends and the public event fires, so handlers
		/// can read it.
		/// </summary>
		private void changer_DetectSuccess(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: detect success");
			_detected = true;
			FinishedAction();
			FireDetectSuccessEvent(changerArgs);
		}

		private void changer_DetectError(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: detect error");
			_detected = false;
			FinishedAction();
			FireDetectErrorEvent(changerArgs);
		}

		/// <summary>
		/// The changer's generic errors pass through with a prefix and never change _busy or
		/// _currentAction.
		/// </summary>
		private void changer_GenericError(object sender, ChangerEventArgs changerArgs)
		{
			FireGenericErrorEvent("Generic error: "+changerArgs.error);
		}
		/// <summary>
		/// Busy notifications pass through unchanged, with the changer's own args.
		/// </summary>
		private void changer_Busy(object sender, ChangerEventArgs changerArgs)
		{
			FireBusyEvent(changerArgs);
		}
		/// <summary>
		/// Cancelled is raised first. If the loaded position is still occupied, the controller
		/// starts an unload, back to the disc's origin slot when known. Its success ends in
		/// UnloadedDiscSuccess through the unloaddisc branch.
		/// </summary>
		private void changer_Cancelled(object sender, ChangerEventArgs changerArgs)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: changer event: changer cancelled");
			FireCancelledEvent();
			// if the changer was canceled, just check if the changer is in slot 0, and try to unload it if appropriate
			if(changer.slot[0])
			{
				_currentAction = Actions.unloaddisc;
				changer.CmdUnload(loadedDiscSlotNum != 0 ? loadedDiscSlotNum : changer.FirstAvailableSlot(0));
			}
			else
				FinishedAction();
		}
		/// <summary>
		/// Raw changer output is forwarded with the changer's args. StatusMessage reuses the same
		/// event for controller status text.
		/// </summary>
		private void changer_ProcessOutput(object sender, ChangerEventArgs changerArgs)
		{
			FireProcessOutputEvent(changerArgs);
		}

		/// <summary>
		/// Builds fresh args with only status set, so listeners on ProcessOutput get controller
		/// progress messages alongside changer output.
		/// </summary>
		private void StatusMessage(string msg)
		{
			ChangerEventArgs args = new ChangerEventArgs();
			args.status = msg;
			FireProcessOutputEvent(args);
		}

		////////////////////////////////////
		// external commands, wrappers for sonychanger commands
		////////////////////////////////////
		public void DetectChanger()
		{
			// Completion arrives through changer_DetectSuccess or changer_DetectError.
			Vellenor.Util.Debugging.Level3("SonyChangerController: Detect changer");
			_busy = true;
			_currentAction = Actions.detect;
			changer.CmdDetect();
		}

		/// <summary>
		/// Starts with a contents refresh. The free slot is chosen only after fresh contents arrive
		/// in changer_ContentsSuccess, which then issues the insert.
		/// </summary>
		public void InsertDisc()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: Insert disc");
			_busy = true;
			_currentAction = Actions.insertfirstavailable;
			StatusMessage("Searching for available slots");
			changer.CmdContents();
		}

		/// <summary>
		/// When the requested disc is already loaded, success is raised at once with empty args,
		/// and _busy and _currentAction are left untouched. Otherwise the load may need an unload
		/// first, which changer_UnloadSuccess chains into the load.
		/// </summary>
		public void LoadDisc(int slotNum)
		{
			Vellenor.Util.Debugging.Level3("Checking if disc loaded");
			// if the disc is already loaded, then fire success event
			// dont need to reload it, since we know where it is
			if (CheckIfDiscLoaded(slotNum))
			{
				FireLoadedDiscSuccessEvent(new ChangerEventArgs());
				Vellenor.Util.Debugging.Level3("Disc loaded already");
			}
			else
			{
				Vellenor.Util.Debugging.Level3("SonyChangerController: Load disc from slot "+slotNum);
				_busy = true;
				// if a disc is in the changer, move it before we load another
				if (changer.slot[0])
				{
					Vellenor.Util.Debugging.Level3("SonyChangerController: Unload slot 0 before load");
					_currentAction = Actions.unloadbeforeload;
					// Stored before the unload, so changer_UnloadSuccess knows which slot to load
					// once the tray is cleared.
					tempSlotNum = slotNum;
					StatusMessage("Unloading before load");
					// try to move disc back to same spot it came from
					if (loadedDiscSlotNum != 0)
					{
						Vellenor.Util.Debugging.Level3("Unloading disc to original slot: "+loadedDiscSlotNum);
						changer.CmdUnload(loadedDiscSlotNum);
					}
					else
					{
						// This branch runs only when loadedDiscSlotNum is 0, so FirstAvailableSlot
						// receives 0 here.
						Vellenor.Util.Debugging.Level3("Unloading disc to first available slot: "+changer.FirstAvailableSlot(loadedDiscSlotNum));
						changer.CmdUnload(changer.FirstAvailableSlot(loadedDiscSlotNum));
					}
				}
				else
				{
					Vellenor.Util.Debugging.Level3("SonyChangerController: Slot 0 available, no need to unload");
					_currentAction = Actions.loaddisc;
					StatusMessage("Loading disc");
					tempSlotNum = slotNum;
					changer.CmdLoad(slotNum);
				}
			}
		}

		/// <summary>
		/// True only when the loaded position is occupied and its recorded origin equals slotNum.
		/// With an origin of 0, a request for slot 0 also counts as loaded.
		/// </summary>
		private bool CheckIfDiscLoaded(int slotNum)
		{
			// is a disc is in the tray and it came from the same slot we're requesting do a load from
			if(changer.slot[0] && loadedDiscSlotNum == slotNum)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Follows the same steps as LoadDisc but has no already-loaded shortcut and ends in the
		/// LoadDiscSetup events. The unloadbeforeloadsettings action makes changer_UnloadSuccess
		/// continue with loaddiscforsettings.
		/// </summary>
		public void LoadDiscForSettings(int slotNum)
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: Load disc from slot "+slotNum+" to analyze DVD");
			_busy = true;
			// if a disc is in the changer, move it before we load another
			if (changer.slot[0])
			{
				Vellenor.Util.Debugging.Level3("SonyChangerController: Unload slot 0 before load");
				_currentAction = Actions.unloadbeforeloadsettings;
				tempSlotNum = slotNum;
				StatusMessage("Unloading before load");
				if (loadedDiscSlotNum != 0)
				{
					Vellenor.Util.Debugging.Level3("Unloading disc to original slot: "+loadedDiscSlotNum);
					changer.CmdUnload(loadedDiscSlotNum);
				}
				else
				{
					Vellenor.Util.Debugging.Level3("Unloading disc to first available slot: "+changer.FirstAvailableSlot(loadedDiscSlotNum));
					changer.CmdUnload(changer.FirstAvailableSlot(loadedDiscSlotNum));
				}
			}
			else
			{
				Vellenor.Util.Debugging.Level3("SonyChangerController: Slot 0 available, no need to unload");
				_currentAction = Actions.loaddiscforsettings;
				tempSlotNum = slotNum;
				StatusMessage("Loading disc");
				changer.CmdLoad(tempSlotNum);
			}
		}
		/// <summary>
		/// Needs a known origin slot. Without one it raises GenericError and returns without
		/// marking the controller busy.
		/// </summary>
		public void UnloadDisc()
		{
			if(loadedDiscSlotNum == 0)
			{
				FireGenericErrorEvent("Don't know where to unload disc");
			}
			else
			{
				Vellenor.Util.Debugging.Level3("SonyChangerController: Unload disc from slot "+loadedDiscSlotNum);
				_busy = true;
				_currentAction = Actions.unloaddisc;
				StatusMessage("Unloading disc");
				changer.CmdUnload(loadedDiscSlotNum);
			}
		}

		/// <summary>
		/// The disc is unloaded into the slot picked by FirstAvailableSlot(loadedDiscSlotNum), not
		/// necessarily its origin. That slot is kept in tempSlotNum so changer_UnloadSuccess ejects
		/// from it and changer_EjectSuccess marks it empty.
		/// </summary>
		public void EjectLoadedDisc()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: eject loaded disc");
			_busy = true;
			_currentAction = Actions.ejectloadeddisc;
			tempSlotNum = changer.FirstAvailableSlot(loadedDiscSlotNum);
			StatusMessage("Unloading disc before ejecting");
			changer.CmdUnload(tempSlotNum);
		}

		/// <summary>
		/// The tempSlotNum set here is replaced in changer_ContentsSuccess once fresh contents
		/// arrive and the first filled slot is found again.
		/// </summary>
		public void EjectAllSlots()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: eject all slots");
			tempSlotNum = changer.FirstFilledSlot();
			_busy = true;
			_currentAction = Actions.ejectallslots;
			StatusMessage("Checking for discs to eject");
			changer.CmdContents();
		}

		/// <summary>
		/// changer_ContentsSuccess finishes this action after raising ContentsUpdated.
		/// </summary>
		public void UpdateContents()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: Update contents");
			_busy = true;
			_currentAction = Actions.contents;
			StatusMessage("Updating contents");
			changer.CmdContents();
		}

		/// <summary>
		/// Reissues the step named by currentAction with the stored tempSlotNum. Some cases call
		/// the public wrapper and restart its whole sequence, while others resend only the single
		/// changer command. An action of none reaches the default case, which clears _busy and
		/// reports an error.
		/// </summary>
		public void RetryLastAction()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: Retry last action");
			_busy = true;
			switch (currentAction)
			{
				case Actions.contents:
					StatusMessage("Updating contents");
					changer.CmdContents();
					break;
				case Actions.detect:
					DetectChanger();
					break;
				case Actions.ejectloadeddisc:
					EjectLoadedDisc();
					break;
				case Actions.ejectunloadeddisc:
					StatusMessage("Ejecting disc");
					changer.CmdEject(tempSlotNum);
					break;
				case Actions.ejectallslots:
					// For ejectallslots, tempSlotNum is the slot currently being ejected, so the
					// loop resumes from that slot.
					changer.CmdEject(tempSlotNum);
					break;
				case Actions.insertfirstavailable:
					InsertDisc();
					break;
				case Actions.loaddisc:
					LoadDisc(tempSlotNum);
					break;
				case Actions.loaddiscforsettings:
					StatusMessage("Loading disc");
					changer.CmdLoad(tempSlotNum);
					break;
				case Actions.unloadbeforeload:
					StatusMessage("Unloading disc");
					// Both unload-before-load cases unload to
					// FirstAvailableSlot(loadedDiscSlotNum) rather than the origin slot. The
					// action is unchanged, so changer_UnloadSuccess still chains the load.
					changer.CmdUnload(changer.FirstAvailableSlot(loadedDiscSlotNum));
					break;
				case Actions.unloadbeforeloadsettings:
					StatusMessage("Unloading disc");
					changer.CmdUnload(changer.FirstAvailableSlot(loadedDiscSlotNum));
					break;
				case Actions.unloaddisc:
					StatusMessage("Unloading disc");
					changer.CmdUnload(tempSlotNum);
					break;
				default:
					_busy = false;
					FireGenericErrorEvent("Cannot retry, unknown action");
					break;
			}
		}

		/// <summary>
		/// Only asks the changer to cancel. The follow-up unload or FinishedAction happens in
		/// changer_Cancelled when the changer reports the cancel.
		/// </summary>
		public void Cancel()
		{
			Vellenor.Util.Debugging.Level3("SonyChangerController: Cancel changer");
			_busy = true;
			changer.Cancel();
		}

		/// <summary>
		/// Passes through the changer's own count.
		/// </summary>
		public int NumAvailableSlots()
		{
			return changer.AvailableSlots();
		}

		////////////////////////////
		// firing delegates
		////////////////////////////
		private void FireDetectSuccessEvent(ChangerEventArgs args)
		{
			// Each Fire method checks for a null invocation list, so raising an event with no
			// subscribers is a no-op.
			if (DetectSuccess != null)
				DetectSuccess(this, args);
		}

		private void FireDetectErrorEvent(ChangerEventArgs args)
		{
			if (DetectError != null)
				DetectError(this, args);
		}

		private void FireInsertDiscSuccessEvent(ChangerEventArgs args)
		{
			if (InsertDiscSuccess != null)
				InsertDiscSuccess(this, args);
		}

		private void FireLoadDiscSetupSuccessEvent(ChangerEventArgs args)
		{
			if (LoadDiscSetupSuccess != null)
				LoadDiscSetupSuccess(this, args);
		}

		private void FireInsertDiscErrorEvent(ChangerEventArgs args)
		{
			if (InsertDiscError != null)
				InsertDiscError(this, args);
		}

		private void FireLoadDiscSetupErrorEvent(ChangerEventArgs args)
		{
			if (LoadDiscSetupError != null)
				LoadDiscSetupError(this, args);
		}

		private void FireEjectLoadedDiscSuccessEvent(ChangerEventArgs args)
		{
			if (EjectLoadedDiscSuccess != null)
				EjectLoadedDiscSuccess(this, args);
		}

		private void FireEjectLoadedDiscErrorEvent(ChangerEventArgs args)
		{
			if (EjectLoadedDiscError != null)
				EjectLoadedDiscError(this, args);
		}

		private void FireUnloadedDiscSuccessEvent(ChangerEventArgs args)
		{
			if (UnloadedDiscSuccess != null)
				UnloadedDiscSuccess(this, args);
		}

		private void FireUnloadedDiscErrorEvent(ChangerEventArgs args)
		{
			if (UnloadedDiscError != null)
				UnloadedDiscError(this, args);
		}

		private void FireLoadedDiscSuccessEvent(ChangerEventArgs args)
		{
			if (LoadedDiscSuccess != null)
				LoadedDiscSuccess(this, args);
		}

		private void FireLoadedDiscErrorEvent(ChangerEventArgs args)
		{
			if (LoadedDiscError != null)
				LoadedDiscError(this, args);
		}

		private void FireEjectAllSlotsSuccessEvent(ChangerEventArgs args)
		{
			if (EjectAllSlotsSuccess != null)
				EjectAllSlotsSuccess(this, args);
		}

		private void FireEjectAllSlotsErrorEvent(ChangerEventArgs args)
		{
			if (EjectAllSlotsError != null)
				EjectAllSlotsError(this, args);
		}

		/// <summary>
		/// Unlike the other Fire methods, this one builds fresh args that carry only the error
		/// text, not the changer's slot or status.
		/// </summary>
		private void FireGenericErrorEvent(string msg)
		{
			ChangerEventArgs args = new ChangerEventArgs();
			args.error = msg;
			if (GenericError != null)
				GenericError(this, args);
		}

		/// <summary>
		/// Cancelled always carries empty args, so subscribers learn nothing beyond the fact of
		/// cancellation.
		/// </summary>
		private void FireCancelledEvent()
		{
			if (Cancelled != null)
				Cancelled(this, new ChangerEventArgs());
		}

		private void FireProcessOutputEvent(ChangerEventArgs args)
		{
			if (ProcessOutput != null)
				ProcessOutput(this, args);
		}

		/// <summary>
		/// Raised after every change to changer.slot and after each contents refresh, often with
		/// the changer's args from the triggering event.
		/// </summary>
		private void FireContentsUpdatedEvent(ChangerEventArgs args)
		{
			if (ContentsUpdated != null)
				ContentsUpdated(this, args);
		}

		private void FireBusyEvent(ChangerEventArgs args)
		{
			if (Busy != null)
				Busy(this, args);
		}
	}
}

/*
 * Processes a finished microphone transcript: it strips echoed prompt text and implausible text,
 * then decides under _rtGate whether the user item is rejected as echo or noise, or accepted as
 * speech. A rejected item is deleted from the conversation if committed, may cancel a reply whose
 * turn holds only rejected items, and may resume paused playback. Accepted speech may interrupt
 * playback, answer a pending screen-permission request, and is then queued through TryAnswer.
 * Traces, interrupts and the permission callback run after the lock is released.
 */
using System;
using System.Linq;
using Jalmera.Services;

namespace Jalmera.Voice;

public sealed partial class BackendVoiceSession : IVoiceSession, IDisposable
{
	void OnTranscript(string itemId, string transcript, bool ok)
	{
		int originalWords = EchoMatch.Words(transcript).Length, words, removedPrompt = 0, removedImplausible = 0, certainty = 0;
		string reason = "none";
		RtScope scope;
		UserItem user;
		bool cancelReply = false, consent;
		lock (_rtGate)
		{
			// An item id seen for the first time gets an entry marked Real, so it skips the
			// echo-suspicion checks below.
			user = _rtItems.TryGetValue(itemId, out var known) ? known : _rtItems[itemId] = new() { Real = true };
			// Without a HeardDuring scope, Check is 0, so the resume-consent test after a
			// rejection always fails.
			scope = user.HeardDuring ?? new(_rtLastPlayedResponse, 0, null, 0);
			var reply = ResponseText(scope.Response);
			var cleaned = EchoMatch.WithoutPrompt(transcript, out removedPrompt);
			if (removedPrompt > 0)
			{
				transcript = cleaned;
				words = EchoMatch.Words(transcript).Length;
			}
			else
			{
				words = originalWords;
			}
			if (words > 0 && EchoMatch.ImplausibleForSpeech(transcript,
				user.AudioStartMs, user.AudioEndMs))
			{
				removedImplausible = words;
				transcript = "";
				words = 0;
			}
			certainty = EchoMatch.Compare(transcript, reply).MaxRun;
			user.Transcript = transcript;
			user.TranscriptDone = true;
			// A real item made up only of echoed prompt text is rejected.
			if (removedPrompt > 0 && words == 0 && user.Real && !user.Rejected)
			{
				user.Rejected = true;
				reason = "reject";
				if (user.Committed)
					Send(new { type = "conversation.item.delete", item_id = itemId });
				// Cancels only when this item is in the current turn, a response is active or
				// being created, and every other item in that turn is already rejected; for
				// example, in turn {A, B} with B already rejected, rejecting A cancels.
				var turn = _rtTurn; cancelReply = turn is not null && turn.Items.Contains(itemId) &&
				 (_rtResponseActive || _rtResponseCreating) && turn.Items.All(i =>
						i == itemId || (_rtItems.TryGetValue(i, out var u) && u.Rejected));
			}
			if (!user.Real && !user.Rejected)
			{
				// After playback, only the last 10 words of the reply are compared, which matches
				// an echo of the reply's tail.
				var echo = user.Suspicion == Suspicion.AfterPlayback ? string.Join(' ',
						EchoMatch.Words(reply).TakeLast(10)) : reply;
				var unmistakable = !ok || words == 0 || EchoMatch.RepeatsPrompt(transcript) ||
						((user.Suspicion is Suspicion.Playback or Suspicion.AfterPlayback) &&
						 (EchoMatch.LooksLikeEcho(transcript, echo) ||
						  (user.Suspicion == Suspicion.Playback && EchoMatch.IsBackchannel(transcript))));
				if (unmistakable)
				{
					user.Rejected = true;
					reason = "reject";
					if (user.Committed)
						Send(new { type = "conversation.item.delete", item_id = itemId });
				}
				else
				{
					user.Real = true;
					// Speech heard during playback is "late" while its scope is still current,
					// otherwise "stale".
					reason = user.Suspicion == Suspicion.Playback ? IsCurrent(scope) ? "late" : "stale" : "accept";
				}
			}
			AnalysisTranscript(itemId, user);
		}
		if (removedPrompt > 0)
			RtTrace(VoiceTraceEvent.EchoTranscriptRemoved, itemId, scope.ResponseId, null,
					new(Words: removedPrompt));
		if (removedImplausible > 0)
			RtTrace(VoiceTraceEvent.ImplausibleTranscriptCleared, itemId, scope.ResponseId, null,
					new(Words: removedImplausible));
		RtTrace(VoiceTraceEvent.MicTranscriptCompleted, itemId, scope.ResponseId,
			reason == "reject" ? VoiceTraceReason.Echo :
			reason is "late" or "accept" or "stale" ? VoiceTraceReason.Voice : null,
			new(Words: words, MatchedWords: certainty,
				ResponseSequence: scope.Response == 0 ? null : scope.Response));
		if (reason == "reject")
		{
			RtTrace(VoiceTraceEvent.MicAudioRejected, itemId, scope.ResponseId);
			if (cancelReply)
				InterruptRealtime("noise");
			lock (_rtGate)
				consent = scope.Check != 0 && _rtPauseOwner == scope.Check &&
					_rtPausedPlayback == scope.Playback && IsCurrent(scope);
			if (consent)
				ResumeIfStillValid(scope);
			CreateResponseIfReady();
		}
		// A late utterance whose interrupt fails is downgraded to stale.
		if (reason == "late" && !InterruptRealtime("speech-start", scope)) reason = "stale";
		if (reason == "stale")
			TraceStale(VoiceTraceReason.Voice, scope, itemId);
		lock (_rtGate)
		{
			// Read and cleared together so that a held consent is handled once.
			consent = user.HeldForConsent && !user.Rejected;
			user.HeldForConsent = false;
		}
		if (consent && reason != "reject")
		{
			var answer = EchoMatch.ConsentAnswer(transcript); var handled = false;
			bool pending;
			lock (_rtGate)
			{
				pending = _rtScreenshots.Any(o => o.Consent && o.Generation == user.ConsentFor);
				if (pending && answer is not null)
				{
					// Detached consent operations are silenced, and the answer counts as handled
					// only if a non-detached one exists.
					handled = _rtScreenshots.Any(o => o.Consent && !o.Detached);
					foreach (var operation in _rtScreenshots)
						if (operation.Detached) operation.Quiet = true;
				}
			}
			if (pending && answer is {} allowed)
			{
				if (AnswerScreenPermission?.Invoke(allowed) == true)
				{
					RtTrace(VoiceTraceEvent.ScreenPermissionAnswered, itemId, scope.ResponseId,
					 allowed ? VoiceTraceReason.PermissionAllowed : VoiceTraceReason.PermissionDenied);
					if (handled)
					{
						// Marking Answered keeps later TryAnswer calls from queuing this
						// utterance.
						lock (_rtGate) user.Answered = true;
						FlushFinished();
						return;
					}
				}
			}
			// An utterance that is not a recognised answer keeps the request open and is answered
			// as ordinary speech.
			if (pending && answer == null)
				lock (_rtGate)
					KeepConsentOpen(itemId);
			TryAnswer(user, itemId);
		}
		if (reason is "late" or "accept" or "stale")
			TryAnswer(user, itemId);
		FlushFinished();
	}

	void TryAnswer(UserItem user, string? itemId = null)
	{
		lock (_rtGate)
		{
			if (!user.Real || user.Rejected || !user.Committed || user.Answered) return;
			// Falls back to a reverse lookup when no id is passed, and gives up if the item is not
			// in _rtItems.
			itemId ??= _rtItems.FirstOrDefault(x => x.Value == user).Key;
			if (itemId == null) return;
			if (ConsentPending && !user.TranscriptDone)
			{
				// While consent is pending and the transcript is not finished, the item is held
				// with the newest consent generation, which OnTranscript later checks.
				user.HeldForConsent = true; user.ConsentFor = _rtScreenshots.Where(o => o.Consent).Max(o => o.Generation); return;
			}
			var replyBusy = _rtResponseActive || _rtResponseCreating || _rtPlayback is {IsCompleted:false};
			// A busy reply sends the item to the next turn instead of the current one.
			var turn = replyBusy ? _rtNextTurn ??= new() :
				_rtTurn ??= new();
			user.Answered = true; turn.Items.Add(itemId); _rtCreateWanted = true;
			AnalysisHeard(itemId);
		}
		CreateResponseIfReady();
	}
}

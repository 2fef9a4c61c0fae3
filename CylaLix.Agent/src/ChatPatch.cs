using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CylaLix.Agent
{
    /// <summary>
    /// ChatMessageServer prefix.
    ///
    /// Plain chat is moderated, published as a ChatMessageEvent and then left to vanilla
    /// routing (unless a per-player override consumes it). Slash commands are classified
    /// here: some fall through to the vanilla parser, others are published and dispatched
    /// locally, and the prefix returns false so vanilla does not handle them again.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ChatMessageServer))]
    public static class ChatPatch
    {
        // Slash commands that must fall through to the vanilla parser instead of
        // being swallowed. Matched on the lowercased first token.
        private static readonly HashSet<string> PassThroughCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only around the ModEvents redispatch below and cleared in its finally block, so the
        /// flag is true only while that invoke runs on this thread. ThreadStatic keeps a redispatch
        /// on one thread from being seen by chat handled on another.
        /// </summary>
        [ThreadStatic]
        internal static bool CompatRedispatchActive;

        /// <summary>
        /// High priority makes this prefix run ahead of normal-priority prefixes, so moderation and
        /// the alt-prefix rewrite happen before they see the message.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        public static bool Prefix(ClientInfo _cInfo, EChatType _chatType, int _senderEntityId, ref string _msg,
                                  List<int> _recipientEntityIds, EMessageSender _msgSender)
        {
            // Server-sent global chat goes out under the name set with `scn`, when one is set.
            if (_cInfo == null && _msgSender == EMessageSender.Server && _chatType == EChatType.Global && !string.IsNullOrEmpty(ChatState.ServerChatName))
            {
                ChatNative.Broadcast(ChatState.ServerChatName, _msg);
                return false;
            }
            if (_cInfo == null || string.IsNullOrEmpty(_msg)) return true;
            // Only server-sent messages or messages from a real entity (id above zero) are
            // handled; anything else goes to vanilla untouched.
            if (!(_msgSender == EMessageSender.Server || _senderEntityId > 0)) return true;

            // Detect a slash command. Accept "/" plus any configured alt prefixes;
            // alt prefixes are rewritten to "/" so the rest of the pipeline sees canonical form.
            bool isCommand = _msg.StartsWith("/", StringComparison.Ordinal);
            // True when the prefix the player typed is Prisma's CommandPrefix; such
            // messages keep their original prefix.
            bool deferToPrisma = false;
            // A lone prefix character is never treated as an alt-prefix command; only "/" itself
            // can still mark a one-character message as a command.
            if (_msg.Length > 1)
            {
                try
                {
                    char first = _msg[0];
                    if (first != '/')
                    {
                        foreach (var c in ChatModConfig.ActivePrefixes())
                        {
                            if (c == '/') continue; // already handled by the default check
                            if (first == c) { isCommand = true; break; }
                        }
                        // Prisma's command prefix is also an accepted command start.
                        if (PrismaCompat.Enabled && first == PrismaCompat.CommandPrefix[0]) { isCommand = true; deferToPrisma = true; }
                        if (isCommand && !deferToPrisma)
                            _msg = "/" + _msg.Substring(1); // rewrite alt -> "/" so downstream sees canonical form
                    }
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch alt-prefix failed: " + ex.Message); }
            }

            if (!isCommand)
            {
                // Plain, non-command chat.
                string chatPlatformId = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                    ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                string moderationAction = "allowed";

                // Max-length and profanity moderation; applies to plain chat only.
                if (ChatModConfig.HasAny)
                {
                    try
                    {
                        var cfg = ChatModConfig.Snapshot();
                        // A MaxChatLength of zero or less turns the length check off. Any
                        // MaxLenAction other than "truncate" blocks the message; for example a
                        // limit of 200 truncates a 250-character message to 200 characters.
                        if (cfg.MaxChatLength > 0 && _msg.Length > cfg.MaxChatLength)
                        {
                            if (string.Equals(cfg.MaxLenAction, "truncate", StringComparison.OrdinalIgnoreCase))
                            {
                                _msg = _msg.Substring(0, cfg.MaxChatLength);
                            }
                            else
                            {
                                // The whisper is best-effort; a failed notice must not stop the
                                // block or the log event.
                                try { ChatNative.Whisper(_cInfo, "CylaLix", AgentMessages.T("agent.chat_too_long", new Dictionary<string, object> { { "max", cfg.MaxChatLength } })); } catch { }
                                EmitChatLog(_cInfo, chatPlatformId, _senderEntityId, _msg, _chatType, "blocked");
                                return false;
                            }
                        }
                        var rx = ChatModConfig.ProfanityRegex;
                        // The regex runs after truncation, so only the kept text is checked. Any
                        // ProfanityAction other than "block" masks the matches and lets the
                        // message through.
                        if (rx != null && rx.IsMatch(_msg))
                        {
                            if (string.Equals(cfg.ProfanityAction, "block", StringComparison.OrdinalIgnoreCase))
                            {
                                // Notify the offender in-game.
                                try { ChatNative.Whisper(_cInfo, "CylaLix", AgentMessages.T("agent.chat_profanity_blocked", null)); } catch { }
                                EmitChatLog(_cInfo, chatPlatformId, _senderEntityId, _msg, _chatType, "blocked");
                                return false;
                            }
                            _msg = rx.Replace(_msg, cfg.ProfanityMask ?? "***");
                            moderationAction = "censored";
                        }
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch moderation failed: " + ex.Message); }
                }

                // Emit a rich chat.message for ordinary chat before the per-player
                // override / mute handling below, which can consume the message.
                try
                {
                    // Raised before the mute check, so muted messages are still published with
                    // their moderation action even though they never reach chat.
                    AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                    {
                        SenderName = _cInfo.playerName ?? "",
                        PlatformId = chatPlatformId,
                        EntityId = _senderEntityId,
                        Message = _msg,
                        Channel = _chatType.ToString(),
                        ModerationAction = moderationAction,
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch non-slash emit failed: " + ex.Message); }

                string chatColor = ChatModConfig.MessageColorFor(chatPlatformId);
                // Live per-player mute/name/color overrides.
                if (ChatState.HasAny)
                {
                    try
                    {
                        var ov = ChatState.Get(chatPlatformId);
                        if (ov != null)
                        {
                            // Muting applies to every channel, while name and colour overrides
                            // below apply only to global chat.
                            if (ov.Muted) return false; // drop silently

                            if (_chatType == EChatType.Global)
                            {
                                bool hasName = !string.IsNullOrEmpty(ov.NameOverride);
                                bool hasColor = !string.IsNullOrEmpty(ov.Color);
                                if (hasName || hasColor)
                                {
                                    string sender = hasName ? ov.NameOverride : (_cInfo.playerName ?? "");
                                    // A configured group colour takes precedence over the player's
                                    // own colour override.
                                    string col = string.IsNullOrEmpty(chatColor) ? ov.Color : chatColor;
                                    string body = string.IsNullOrEmpty(col) ? _msg : "[" + col + "]" + _msg + "[-]";
                                    ChatNative.Broadcast(sender, body);
                                    // The message was rebroadcast under the override name, so
                                    // vanilla must not send it a second time.
                                    return false; // consumed by the injection; skip vanilla routing
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch override failed: " + ex.Message); }
                }
                // Group color for global chat (only when no override consumed it).
                if (_chatType == EChatType.Global && !string.IsNullOrEmpty(chatColor))
                    _msg = "[" + chatColor + "]" + _msg + "[-]";
                return true; // vanilla routes the (possibly masked) text
            }

            var raw = _msg;
            // Canonical "/" form of the command as published to listeners.
            string canonical = raw.StartsWith("/", StringComparison.Ordinal) ? raw : "/" + raw.Substring(1);
            // The search starts at index 1 so the prefix character is never taken as a separator.
            // With no space or tab, the whole rest of the message is the token.
            int splitAt = raw.IndexOfAny(new[] { ' ', '\t' }, 1);
            string cmdTokenFull = (splitAt < 0 ? raw.Substring(1) : raw.Substring(1, splitAt - 1));
            string cmdToken = cmdTokenFull.ToLowerInvariant();

            // Alias resolution: the token is rewritten to its target command (args preserved).
            var aliasTarget = CommandPolicy.ResolveAlias(cmdToken);
            // The target comes from the resolved alias as it stands, so its case is kept while
            // cmdToken was lowercased.
            if (!string.Equals(aliasTarget, cmdToken, StringComparison.OrdinalIgnoreCase))
            {
                string rest = splitAt < 0 ? "" : raw.Substring(splitAt);
                raw = "/" + aliasTarget + rest;
                cmdToken = aliasTarget; // downstream handlers see the target token
                canonical = raw;
            }

            // Prisma alias mapping, only when Prisma itself is absent.
            if (!PrismaCompat.Enabled && !CommandPolicy.IsKnown(cmdToken) && PrismaAlias.IsPrismaToken(cmdToken))
            {
                try
                {
                    var prismaRewrite = PrismaAlias.Rewrite(cmdToken, raw);
                    if (prismaRewrite != null)
                    {
                        raw = prismaRewrite;
                        // Continue policy evaluation with the rewritten token.
                        int rs2 = raw.IndexOfAny(new[] { ' ', '\t' }, 1);
                        // The token is parsed again from the rewritten text, so the checks below
                        // use Prisma's mapped command. Canonical is left as it was.
                        cmdToken = (rs2 < 0 ? raw.Substring(1) : raw.Substring(1, rs2 - 1)).ToLowerInvariant();
                    }
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch alias rewrite failed: " + ex.Message); }
            }

            // Prisma-owned commands: publish, redispatch through ModEvents, and swallow.
            if (PrismaCompat.Enabled && PrismaCompat.OwnedChatTokens.Contains(cmdToken))
            {
                try
                {
                    string defPid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                        ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                    {
                        SenderName = _cInfo.playerName ?? "",
                        PlatformId = defPid,
                        EntityId = _senderEntityId,
                        Message = canonical,
                        Channel = _chatType.ToString(),
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch defer-passthrough emit failed: " + ex.Message); }
                try
                {
                    string entitySender = _cInfo.playerName ?? "";
                    var entityEvent = new ModEvents.SChatMessageData(
                        _cInfo, _chatType, _senderEntityId, raw, entitySender, _recipientEntityIds);
                    // Marks this thread as inside the redispatch while ModEvents handlers run; the
                    // finally block clears it even if Invoke throws.
                    CylaLix.Agent.ChatPatch.CompatRedispatchActive = true;
                    ModEvents.ChatMessage.Invoke(ref entityEvent);
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch Prisma redispatch failed: " + ex.Message); }
                finally { CylaLix.Agent.ChatPatch.CompatRedispatchActive = false; }
                // The message is swallowed even if the redispatch failed, so vanilla never parses
                // a Prisma-owned command.
                return false; // the ModEvents path above is the command's only owner
            }

            // Pass-through commands reach the vanilla parser.
            if (PassThroughCommands.Contains(cmdToken))
            {
                // Emit the raw payload before vanilla handles it.
                try
                {
                    string ptSender = _cInfo.playerName ?? "";
                    string ptPid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                        ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                    {
                        SenderName = ptSender,
                        PlatformId = ptPid,
                        EntityId = _senderEntityId,
                        Message = canonical,
                        Channel = _chatType.ToString(),
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch passthrough emit failed: " + ex.Message); }

                return true;
            }

            // Unknown-command handling: when a known command set is configured, a token
            // outside it is published and left to the vanilla parser.
            if (CommandPolicy.HasKnown && !CommandPolicy.IsKnown(cmdToken))
            {
                try
                {
                    string unkSender = _cInfo.playerName ?? "";
                    string unkPid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                        ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                    {
                        SenderName = unkSender,
                        PlatformId = unkPid,
                        EntityId = _senderEntityId,
                        Message = canonical,
                        Channel = _chatType.ToString(),
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch unknown emit: " + ex.Message); }

                return true;   // vanilla parser produces the standard unknown-cmd message
            }

            // Config-defined per-command access gate: denies when the player's permission
            // level is numerically higher than the per-command floor.
            int cmdPermReq;
            // Lower permission numbers mean more rights; a level above the command's floor is
            // denied.
            if (ChatModConfig.HasAny && ChatModConfig.TryGetCommandPerm(cmdToken, out cmdPermReq))
            {
                if (BannedItems.GetPermLevel(_cInfo) > cmdPermReq)
                {
                    try
                    {
                        string denyMsg = ChatModConfig.NotAllowedMessage;
                        // The built-in default message text is replaced by the localized notice,
                        // while a custom message is sent unchanged.
                        if (string.IsNullOrWhiteSpace(denyMsg) || string.Equals(denyMsg, "[F7FE2E]That command's above your pay grade, survivor.[-]", StringComparison.Ordinal))
                            denyMsg = "[F7FE2E]" + AgentMessages.T("agent.command_no_access", null) + "[-]";
                        if (!string.IsNullOrEmpty(denyMsg))
                            ChatNative.Whisper(_cInfo, "CylaLix", denyMsg);
                    }
                    catch { }
                    try
                    {
                        var evSender = _cInfo.playerName ?? "";
                        var evPid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                        AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                        {
                            SenderName = evSender,
                            PlatformId = evPid,
                            EntityId = _senderEntityId,
                            Message = canonical,
                            Channel = _chatType.ToString(),
                        });
                    }
                    catch (Exception _cgEx) { Log.Warning("[CylaLix] ChatPatch perm-gate emit: " + _cgEx.Message); }
                    // Denied commands are still published with canonical text but never reach the
                    // bot or vanilla.
                    return false;
                }
            }

            // Locally disabled commands: publish and let vanilla parse and dispatch them.
            if (CommandPolicy.IsLocalDisabled(cmdToken))
            {
                try
                {
                    string disSender = _cInfo.playerName ?? "";
                    string disPid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                        ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";
                    AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                    {
                        SenderName = disSender,
                        PlatformId = disPid,
                        EntityId = _senderEntityId,
                        Message = canonical,
                        Channel = _chatType.ToString(),
                    });
                }
                catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch disabled-passthrough emit: " + ex.Message); }
                return true;
            }

            // "got it" receipt back to the sender, unless acknowledgements are suppressed.
            try
            {
                var cfg = ChatModConfig.Snapshot(); // point-in-time copy
                // The acknowledgement is sent before the command is dispatched, so the player sees
                // it even if dispatch fails.
                if (cfg.AckEnabled && !CommandPolicy.IsAckSuppressed(cmdToken))
                {
                    // Default ack color is 00FF88 green.
                    var echoBody = string.IsNullOrEmpty(cfg.CommandReceivedColor) ? "00FF88" : cfg.CommandReceivedColor;
                    ChatNative.Whisper(_cInfo, "CylaLix",
                        "[" + echoBody + "]" + AgentMessages.T("agent.command_received", new Dictionary<string, object> { { "cmd", cmdToken } }) + "[-]");
                }
            }
            catch { }

            try
            {
                string sender = _cInfo.playerName ?? "";
                string pid = _cInfo.PlatformId?.ReadablePlatformUserIdentifier
                    ?? _cInfo.InternalId?.ReadablePlatformUserIdentifier ?? "";

                AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                {
                    SenderName = sender,
                    PlatformId = pid,
                    EntityId = _senderEntityId,
                    Message = canonical,
                    Channel = _chatType.ToString(),
                });
                // The local dispatch receives raw, which holds any alias or Prisma rewrite, while
                // listeners were sent canonical.
                AgentMod.DispatchLocalChatFromPatch(_cInfo, raw);
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch.Prefix failed: " + ex.Message); }

            return false; // swallow; the command is handled by the bot
        }

        // Emit helper for the blocked moderation paths: publishes a ChatMessageEvent
        // carrying the sender and the moderation action.
        private static void EmitChatLog(ClientInfo cInfo, string pid, int senderEntityId, string message, EChatType chatType, string moderationAction)
        {
            try
            {
                AgentMod.RaiseChatMessageFromPatch(new CylaLix.Protocol.ChatMessageEvent
                {
                    SenderName = cInfo.playerName ?? "",
                    PlatformId = pid,
                    EntityId = senderEntityId,
                    Message = message,
                    Channel = chatType.ToString(),
                    ModerationAction = moderationAction,
                });
            }
            catch (Exception ex) { Log.Warning("[CylaLix] ChatPatch EmitChatLog failed: " + ex.Message); }
        }

    }
}

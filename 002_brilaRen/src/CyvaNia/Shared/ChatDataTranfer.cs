/*
 * Request and reply records for sending one chat message in a conversation.
 */
namespace CyvaNia.Shared;

public record ChatSendRequest(
string ConversationId,
string UserText,
string Mode,
string Category);

public record ChatSendResponse(
string ConversationId,
string AssistantText
);

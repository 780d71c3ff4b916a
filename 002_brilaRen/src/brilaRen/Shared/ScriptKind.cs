/*
 * Four script kinds, with MobiFlight first and so the default value.
 */
namespace brilaRen.Shared;
public enum ScriptKind { MobiFlight, InputEvent, Toggle, NotUsable }

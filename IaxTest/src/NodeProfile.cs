/*
 * Holds one node's connection settings as a JSON-serialized object. The secrets are kept only in
 * their protected string form: the JsonIgnore'd Secret and AmiSecret properties run Dpapi.Protect
 * on every set and Dpapi.Unprotect on every get, so plain text is never written to JSON. The Kind
 * string chooses the link mode, and the derived flags are recomputed from it on each read rather
 * than stored.
 */
using System.Text.Json.Serialization;

namespace IaxTest;

public sealed class NodeProfile
{
    public string Name { get; set; } = "New node";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 4569;
    public string Node { get; set; } = "";
    public string User { get; set; } = "iaxrpt";
    public string CallerId { get; set; } = "";
    public string SecretProtected { get; set; } = "";
    public int AmiPort { get; set; } = 5038;
    public string AmiUser { get; set; } = "";
    public string AmiSecretProtected { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    // "iax" = any AllStar node over IAX. "appauth" and "node" call a node
    // through AllStar.
    public string Kind { get; set; } = "iax";

    /// <summary>
    /// The comparison ignores case, so "AppAuth" matches. Any other Kind, including "iax" or an
    /// unknown word, leaves both flags and CallsAnyNode false.
    /// </summary>
    [JsonIgnore] public bool IsAppAuth => Kind.Equals("appauth", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsNodeMode => Kind.Equals("node", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool CallsAnyNode => IsAppAuth || IsNodeMode;

    public string SignInMethod { get; set; } = "auto";
    public string LocalAddress { get; set; } = "";
    // The node to link to when nothing is typed at connect.
    public string DefaultTarget { get; set; } = "";

    /// <summary>
    /// An unreadable stored value reads back as "" rather than throwing. Assigning "" stores "".
    /// </summary>
    [JsonIgnore] public string AmiSecret { get => Dpapi.Unprotect(AmiSecretProtected); set => AmiSecretProtected = Dpapi.Protect(value); }
    [JsonIgnore] public string Secret { get => Dpapi.Unprotect(SecretProtected); set => SecretProtected = Dpapi.Protect(value); }

    public override string ToString() => Name;
}

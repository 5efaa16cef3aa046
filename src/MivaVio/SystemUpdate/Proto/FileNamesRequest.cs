/*
 * Carries a request that declares no fields of its own. Parsing routes every tag into
 * _unknownFields, and writing, sizing, equality, hashing and merging all work on that set alone.
 * The static Parser builds an empty instance through the parameterless constructor and fills it
 * through MergeFrom(CodedInputStream). As a result, a request parsed from bytes that do carry
 * fields still writes those bytes back out unchanged through WriteTo.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace MivaVio.SystemUpdate.Proto {

#region Messages
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public sealed class FileNamesRequest : pb::IMessage<FileNamesRequest> {
  /// <summary>
  /// Shared parser; its factory returns a fresh empty instance for each parse, so parsed messages
  /// never share state.
  /// </summary>
  private static readonly pb::MessageParser<FileNamesRequest> _parser = new pb::MessageParser<FileNamesRequest>(() => new FileNamesRequest());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<FileNamesRequest> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    // Index 11 must match this message's position in the file descriptor's message list, because
    // reflection and JSON formatting read the field layout from it.
    get { return global::MivaVio.SystemUpdate.Proto.SystemupdateReflection.Descriptor.MessageTypes[11]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesRequest() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesRequest(FileNamesRequest other) : this() {
    // Clones the unknown set so that merging into the copy never changes the source; a null set
    // stays null.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public FileNamesRequest Clone() {
    return new FileNamesRequest(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return Equals(other as FileNamesRequest);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(FileNamesRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // With no declared fields, two requests are equal only when their unknown sets are equal, so
    // two empty requests (both sets null) compare equal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    int hash = 1;
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    int size = 0;
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(FileNamesRequest other) {
    if (other == null) {
      return;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at the end of input, which ends the loop; every tag, whatever its number,
    // is kept with its value in the unknown set.
    while ((tag = input.ReadTag()) != 0) {
      _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
    }
  }

}

#endregion Messages

}

#endregion Designer generated code

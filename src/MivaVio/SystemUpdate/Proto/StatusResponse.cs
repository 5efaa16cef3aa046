/*
 * Reports update progress as six optional fields: a State enum, a nested ModuleInfo, the current
 * file's index, the total file count, the current file's name and a float progress value. The
 * scalars follow proto3 defaults: a value of 0, an empty string or Idle is left out by WriteTo and
 * CalculateSize, skipped by GetHashCode and ignored by MergeFrom(StatusResponse), while Equals
 * compares every field. WriteTo and CalculateSize test the same conditions in the same order, so a
 * size computed before writing matches the bytes written. Parsing runs through
 * MergeFrom(CodedInputStream), which maps each tag back to its field and keeps unrecognized tags
 * in _unknownFields.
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
public sealed class StatusResponse : pb::IMessage<StatusResponse> {
  private static readonly pb::MessageParser<StatusResponse> _parser = new pb::MessageParser<StatusResponse>(() => new StatusResponse());
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<StatusResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    // Index 10 must match this message's position in the file descriptor's message list.
    get { return global::MivaVio.SystemUpdate.Proto.SystemupdateReflection.Descriptor.MessageTypes[10]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public StatusResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public StatusResponse(StatusResponse other) : this() {
    currentState_ = other.currentState_;
    // The nested module is deep-cloned so the copy can be edited without touching the source; the
    // other fields are values or immutable strings and are copied directly.
    currentModule_ = other.currentModule_ != null ? other.currentModule_.Clone() : null;
    currentFileIndex_ = other.currentFileIndex_;
    totalFileCount_ = other.totalFileCount_;
    currentFileName_ = other.currentFileName_;
    currentFileProgress_ = other.currentFileProgress_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public StatusResponse Clone() {
    return new StatusResponse(this);
  }

  public const int CurrentStateFieldNumber = 1;
  /// <summary>
  /// Defaults to Idle (0), which also means the field is not written.
  /// </summary>
  private global::MivaVio.SystemUpdate.Proto.StatusResponse.Types.State currentState_ = 0;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public global::MivaVio.SystemUpdate.Proto.StatusResponse.Types.State CurrentState {
    get { return currentState_; }
    set {
      currentState_ = value;
    }
  }

  public const int CurrentModuleFieldNumber = 2;
  /// <summary>
  /// Null means no module is set; unlike the scalars this field has no default instance, so readers
  /// must check for null.
  /// </summary>
  private global::MivaVio.SystemUpdate.Proto.ModuleInfo currentModule_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public global::MivaVio.SystemUpdate.Proto.ModuleInfo CurrentModule {
    get { return currentModule_; }
    set {
      currentModule_ = value;
    }
  }

  public const int CurrentFileIndexFieldNumber = 3;
  private int currentFileIndex_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CurrentFileIndex {
    get { return currentFileIndex_; }
    set {
      currentFileIndex_ = value;
    }
  }

  public const int TotalFileCountFieldNumber = 4;
  private int totalFileCount_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int TotalFileCount {
    get { return totalFileCount_; }
    set {
      totalFileCount_ = value;
    }
  }

  public const int CurrentFileNameFieldNumber = 5;
  private string currentFileName_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string CurrentFileName {
    get { return currentFileName_; }
    set {
      // A null value throws; assign an empty string to clear the name, which also leaves it out of
      // the output.
      currentFileName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  public const int CurrentFileProgressFieldNumber = 6;
  private float currentFileProgress_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public float CurrentFileProgress {
    get { return currentFileProgress_; }
    set {
      currentFileProgress_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return Equals(other as StatusResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(StatusResponse other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (CurrentState != other.CurrentState) return false;
    if (!object.Equals(CurrentModule, other.CurrentModule)) return false;
    if (CurrentFileIndex != other.CurrentFileIndex) return false;
    if (TotalFileCount != other.TotalFileCount) return false;
    if (CurrentFileName != other.CurrentFileName) return false;
    // Compared bitwise: a NaN equals a NaN with the same bits, while 0.0 and -0.0 compare unequal
    // here even though == treats them as equal.
    if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CurrentFileProgress, other.CurrentFileProgress)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    int hash = 1;
    // Default values add nothing to the hash, which keeps it consistent with Equals for messages
    // that differ only in unset fields.
    if (CurrentState != 0) hash ^= CurrentState.GetHashCode();
    if (currentModule_ != null) hash ^= CurrentModule.GetHashCode();
    if (CurrentFileIndex != 0) hash ^= CurrentFileIndex.GetHashCode();
    if (TotalFileCount != 0) hash ^= TotalFileCount.GetHashCode();
    if (CurrentFileName.Length != 0) hash ^= CurrentFileName.GetHashCode();
    if (CurrentFileProgress != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CurrentFileProgress);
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
    // Tag 8 is field 1 with wire type 0 (varint); every tag here is (field number << 3) | wire
    // type.
    if (CurrentState != 0) {
      output.WriteRawTag(8);
      output.WriteEnum((int) CurrentState);
    }
    if (currentModule_ != null) {
      // Tag 18 is field 2 with wire type 2, so the module is written behind a length prefix.
      output.WriteRawTag(18);
      output.WriteMessage(CurrentModule);
    }
    if (CurrentFileIndex != 0) {
      // Tags 24 and 32 are fields 3 and 4 as varints; a negative int32 is sign-extended and takes
      // 10 bytes.
      output.WriteRawTag(24);
      output.WriteInt32(CurrentFileIndex);
    }
    if (TotalFileCount != 0) {
      output.WriteRawTag(32);
      output.WriteInt32(TotalFileCount);
    }
    if (CurrentFileName.Length != 0) {
      // Tag 42 is field 5 with wire type 2.
      output.WriteRawTag(42);
      output.WriteString(CurrentFileName);
    }
    // -0.0 compares equal to 0F, so it is left out and reads back as 0.0; NaN is written.
    if (CurrentFileProgress != 0F) {
      // Tag 53 is field 6 with wire type 5, a fixed four-byte float.
      output.WriteRawTag(53);
      output.WriteFloat(CurrentFileProgress);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    int size = 0;
    // Example: state Updating (3), index 2, total 7 and progress 0.5 give 2 + 2 + 2 + 5 = 11
    // bytes.
    if (CurrentState != 0) {
      size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) CurrentState);
    }
    if (currentModule_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(CurrentModule);
    }
    if (CurrentFileIndex != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(CurrentFileIndex);
    }
    if (TotalFileCount != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(TotalFileCount);
    }
    if (CurrentFileName.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(CurrentFileName);
    }
    if (CurrentFileProgress != 0F) {
      // One tag byte plus four fixed bytes, whatever the float's value.
      size += 1 + 4;
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(StatusResponse other) {
    if (other == null) {
      return;
    }
    // Only non-default values overwrite, so a merge can never reset a field to zero, an empty
    // string or Idle; set the property directly to clear it.
    if (other.CurrentState != 0) {
      CurrentState = other.CurrentState;
    }
    if (other.currentModule_ != null) {
      // Creates an empty module first, so other's module is merged into this message's own
      // instance rather than assigned by reference.
      if (currentModule_ == null) {
        CurrentModule = new global::MivaVio.SystemUpdate.Proto.ModuleInfo();
      }
      CurrentModule.MergeFrom(other.CurrentModule);
    }
    if (other.CurrentFileIndex != 0) {
      CurrentFileIndex = other.CurrentFileIndex;
    }
    if (other.TotalFileCount != 0) {
      TotalFileCount = other.TotalFileCount;
    }
    if (other.CurrentFileName.Length != 0) {
      CurrentFileName = other.CurrentFileName;
    }
    if (other.CurrentFileProgress != 0F) {
      CurrentFileProgress = other.CurrentFileProgress;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 8: {
          // The raw number is cast without a range check, so a value outside the declared states
          // is kept as is and written back unchanged.
          CurrentState = (global::MivaVio.SystemUpdate.Proto.StatusResponse.Types.State) input.ReadEnum();
          break;
        }
        case 18: {
          // A repeated field-2 occurrence in the input merges into the module already read rather
          // than replacing it.
          if (currentModule_ == null) {
            CurrentModule = new global::MivaVio.SystemUpdate.Proto.ModuleInfo();
          }
          input.ReadMessage(CurrentModule);
          break;
        }
        case 24: {
          CurrentFileIndex = input.ReadInt32();
          break;
        }
        case 32: {
          TotalFileCount = input.ReadInt32();
          break;
        }
        case 42: {
          CurrentFileName = input.ReadString();
          break;
        }
        case 53: {
          CurrentFileProgress = input.ReadFloat();
          break;
        }
      }
    }
  }

  #region Nested types
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static class Types {
    /// <summary>
    /// Zero is Idle, the value a missing field 1 decodes to.
    /// </summary>
    public enum State {
      [pbr::OriginalName("IDLE")] Idle = 0,
      [pbr::OriginalName("CONNECTING")] Connecting = 1,
      [pbr::OriginalName("CONNECTED_IDLE")] ConnectedIdle = 2,
      [pbr::OriginalName("UPDATING")] Updating = 3,
      [pbr::OriginalName("COMPLETE")] Complete = 4,
      [pbr::OriginalName("FAILED")] Failed = 5,
    }

  }
  #endregion

}

#endregion Messages

}

#endregion Designer generated code

namespace TwinCAT.IoT.Communication.Stream;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Helper;
using TwinCAT.IoT.Communication.PayLoad;


/// <summary>
/// class represents a full jsonStream consisting of a collection if <see cref="TcIoTJsonStreamSample"/>
/// </summary>
public class TcIoTJsonStream : TcIoTStream
{

  // cached sample data read by BinaryReader. This has to be set in <see cref="InitSampleStreaming">
  private TcIoTJsonStreamSample _LastReadBinarySample;

  private bool disposedValue;
  
  private TcIoTBinaryStreamHeader Header { get; set; }

  /// <summary>
  /// Gets the last read sample via <see cref="BinaryReader"/>.
  /// </summary>
  internal TcIoTJsonStreamSample LastReadBinarySample {
    // Until a binary read has happened, this falls back to the last sample in the list.
    get => _LastReadBinarySample == null ? LastSample as TcIoTJsonStreamSample : _LastReadBinarySample;

    private set => _LastReadBinarySample = value;
  }


  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="TcIoTJsonStream"/> class.
  /// </summary>
  public TcIoTJsonStream() {
    StreamData = new MemoryStream();
  }

  
  /// <summary>
  /// Initializes a new instance of the <see cref="TcIoTJsonStream"/> class.
  /// </summary>
  /// <param name="stream"><see cref="Stream"/> on which to parse and retrieve <see cref="TcJson"/> data on.</param>
  /// <param name="symInfo"></param>
  public TcIoTJsonStream(Stream stream, TcIoTSymbolStream symInfo = null) {
    foreach (TcJson tcJson in ParseJsonStream(stream))
      if (tcJson != null) {
        ParseTcJsonObject(tcJson, symInfo);
      }

    //write local samples ( parsed from tcjsonobject) to StreamData - stream
    WriteStreamSamplesToStreamData();
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="TcIoTJsonStream"/> class.
  /// </summary>
  /// <param name="tcJson"><see cref="TcJson"/> data to for this instance.</param>
  /// <param name="symInfo"></param>
  public TcIoTJsonStream(TcJson tcJson, TcIoTSymbolStream symInfo = null) {
    ParseTcJsonObject(tcJson, symInfo);

    WriteStreamSamplesToStreamData();
  }
  
  private TcIoTJsonStream(Stream stream, List<TcIoTStreamSample> samples) {
    StreamData = new MemoryStream();
    stream.Seek(0, SeekOrigin.Begin);
    stream.CopyTo(StreamData);
    foreach (TcIoTStreamSample sample in samples)
      _StreamSamples.Add(sample.Copy());
  }
  
  #endregion Constructors

  #region Stream parsing
  private IEnumerable<TcJson> ParseJsonStream(Stream stream) {
    // Parsing always starts from the beginning of the stream, and the reader leaves the stream
    // open.
    stream.Seek(0, SeekOrigin.Begin);
    using (StreamReader sr = new StreamReader(stream, Encoding.UTF8, false, 65536, true))
    using (JsonTextReader reader = new(sr))
    {
      // Several top-level JSON values may follow one another; a top-level array yields one TcJson
      // per element.
      reader.SupportMultipleContent = true;

      while (reader.Read()) {
        switch (reader.TokenType) {
          case JsonToken.StartArray:
            foreach (JToken e in JToken.ReadFrom(reader)) {
              yield return new TcJson(e.ToString());
            }
            break;
          case JsonToken.StartObject:
            JToken token = JToken.ReadFrom(reader);
            yield return new TcJson(token.ToString());
            break;
          default:
            break;
        }
      }
    }
  }
  
  private void ParseTcJsonObject(TcJson tcJson, TcIoTSymbolStream symInfo = null) {
    // Without symbol information values are packed in JSON order, and 256 is only the initial
    // buffer capacity, not a fixed record size.
    int sampleLen = (symInfo != null) ? (int) symInfo.CalculateSampleSize() : 256;
    using (MemoryStream ms = new(sampleLen))
    using (BinaryWriter sw = new(ms, Encoding.UTF8, true)) {
      if (symInfo == null)
        WriteStream(sw, tcJson.Values);
      else
        WriteStream(sw, tcJson.Values, symInfo.Symbols);

      //internal sample list, for write stream to StreamData
      _StreamSamples.Add(new TcIoTJsonStreamSample(tcJson.nTimestamp, ms.ToArray(), null));
    }
  }
  
  //write local saved samples to StreamData, sets the Header of StreamData too
  private void WriteStreamSamplesToStreamData() {
    //stream data was to this point only the samples
    if (_StreamSamples.Count > 0) {
      // The header takes its data size from the first sample, so all samples are expected to have
      // equal length.
      uint sampleSize = (uint)_StreamSamples[0].SampleData.Length;
      // clear old streamdata
      StreamData = new MemoryStream();
      Header = new(
         1,
         0,
         sampleSize,
         AnalyticsHeaderFlags.SampleTimeStamp,
         0,
         Guid.Empty,
         0);
      Header.WriteToStream(StreamData);

      foreach (TcIoTStreamSample sample in _StreamSamples) {
        // Each record is an 8-byte timestamp followed by the sample data, matching the
        // SampleTimeStamp flag set in the header.
        StreamData.Write(BitConverter.GetBytes(sample.Timestamp), 0, 8);
        StreamData.Write(sample.SampleData, 0, sample.SampleData.Length);      
      }
    }
  }

  private void WriteStream(BinaryWriter sw, IEnumerable<TcJsonValue> childValues) {
    foreach (TcJsonValue jsonVal in childValues) {
      switch (jsonVal.DataType) {
        case "BOOL":
          sw.Write((bool)jsonVal.Value);
          continue;
        case "STRING":
          byte[] strVal = Encoding.UTF8.GetBytes((string)jsonVal.Value);
          sw.Write(strVal);

          // Strings and byte arrays are zero-padded to the value's declared size so every record
          // has the same length.
          sw.Write(new byte[jsonVal.Size - strVal.Length]);
          continue;
        case "LREAL":
          sw.Write((Double)jsonVal.Value);
          continue;
        case "LINT":
          sw.Write((Int64)jsonVal.Value);
          continue;
        case "DATE_AND_TIME":
          sw.Write(Utilities.GetTcDateTimeTicks((DateTime)jsonVal.Value));
          continue;
        default:
          if (jsonVal.IsStructured || jsonVal.IsArray) {
            WriteStream(sw, jsonVal.ChildValues);
          } else {
            if (jsonVal.Value is byte[] byteArrVal) {
              sw.Write(byteArrVal);
              sw.Write(new byte[jsonVal.Size - byteArrVal.Length]);
            } else {
              sw.Write(new byte[jsonVal.Size]);
            }
          }
          continue;
      }
    }
  }
  
  private void WriteStream(BinaryWriter sw, IEnumerable<TcJsonValue> childValues, TcIoTSymbolCollection symbols) {
    UInt32 lastOffset = 0;
    foreach (TcJsonValue jsonVal in childValues) {
      if (jsonVal.IsStructured) {
        WriteStream(sw,jsonVal.ChildValues, symbols);
        continue;
      }

      TcIoTSymbol symbol = symbols.FindSymbol(jsonVal.Path, false);
      if (symbol == null)
        continue;

      // The writer seeks to the symbol's byte offset, so values land at the layout from the symbol
      // information regardless of JSON order; symbols missing from the collection are skipped and
      // leave their bytes zero.
      sw.BaseStream.Seek(symbol.Offset, SeekOrigin.Begin);
      lastOffset = symbol.Offset;
      if (lastOffset > sw.BaseStream.Position)
        sw.Write(new byte[lastOffset - sw.BaseStream.Position]);

      switch (jsonVal.DataType) {
        case "BOOL":
          sw.Write((bool)jsonVal.Value);
          continue;
        case "STRING":
          byte[] strVal = null;
          // WSTRING symbols are written as UTF-16, two bytes per character, other strings as
          // UTF-8.
          if (symbol.DataType.StartsWith("WSTRING")) {
            strVal = Encoding.Unicode.GetBytes((string)jsonVal.Value);
          } else {
            strVal = Encoding.UTF8.GetBytes((string)jsonVal.Value);
          }
          sw.Write(strVal);

          // Strings are padded with zeros to the symbol size; a string longer than the symbol size
          // gives a negative array length and throws.
          sw.Write(new byte[symbol.Size - strVal.Length]);
          continue;
        case "LREAL":
          if (symbol.Size == 8) {
            sw.Write((Double)jsonVal.Value);
            continue;
          }
          if (symbol.Size == 4) {
            // A 4-byte LREAL symbol is stored as a float, losing precision; other sizes write
            // nothing.
            sw.Write((float)((Double)jsonVal.Value));
            continue;
          }
          continue;
        case "LINT":
          // JSON integers all arrive as Int64 and are narrowed by unchecked casts to the symbol's
          // size and signedness, e.g. 300 into a BYTE becomes 44.
          switch (symbol.Size) {
            case 8:
              switch (symbol.DataType) {
                case "LINT":
                  sw.Write((Int64)jsonVal.Value);
                  break;
                case "ULINT":
                case "LWORD":
                  sw.Write((UInt64)((Int64)jsonVal.Value));
                  break;
                default:
                  break;
              }
              continue;
            case 4:
              switch (symbol.DataType) {
                case "DINT":
                  sw.Write((Int32)((Int64)jsonVal.Value));
                  break;
                case "UDINT":
                case "DWORD":
                  sw.Write((UInt32)((Int64)jsonVal.Value));
                  break;
                default:
                  break;
              }
              continue;
            case 2:
              switch (symbol.DataType) {
                case "INT":
                  sw.Write((Int16)((Int64)jsonVal.Value));
                  break;
                case "UINT":
                case "WORD":
                  sw.Write((UInt16)((Int64)jsonVal.Value));
                  break;
                default:
                  break;
              }
              continue;
            case 1:
              switch (symbol.DataType) {
                case "SINT":
                case "SBYTE":
                  sw.Write((sbyte)((Int64)jsonVal.Value));
                  break;
                case "BYTE":
                  sw.Write((byte)((Int64)jsonVal.Value));
                  break;
                default:
                  break;
              }
              continue;
            case 3:
            default:
              continue;
          }
        case "DATE_AND_TIME":
          sw.Write(Utilities.GetTcDateTimeTicks((DateTime)jsonVal.Value));
          continue;
        case "BYTE[]":
          sw.Write((byte[])jsonVal.Value);
          sw.Write(new byte[symbol.Size - ((byte[])jsonVal.Value).Length]);
          continue;
        default:
          if (jsonVal.IsStructured) {
            WriteStream(sw, jsonVal.ChildValues, symbols);
            continue;
          } else if (jsonVal.IsArray) {
            WriteStream(sw, jsonVal.ChildValues);
          }
          continue;
      }

      
    }
  }

  
  #endregion Stream parsing

  #region Copy

  /// <inheritdoc />
  public override TcIoTStream Copy() {
    return new TcIoTJsonStream(StreamData, _StreamSamples);
  }

  #endregion Copy

  #region Samples

  #region Samples - FileTime

  
  /// <summary>
  /// If there is no cycletime set, this internally leads to an infinite loop. Due to the fact, that the reader doesn't increment its position when it hits the last sample.
  /// That's why use this function in a try catch block.
  /// </summary>
  /// <returns></returns>
  internal long ReadEndTimeStamp() {
    if (StreamData != null) {
      InitSampleStreaming();

      long lastTimeStamp = 0;
      using (BinaryReader binReader = new BinaryReader(StreamData, System.Text.Encoding.Default, true))
      {
        long baseStreamLength = binReader.BaseStream.Length;
        // Each read advances the position; a failed read breaks out instead of looping, and the
        // timestamp of the last complete sample is returned.
        while (binReader.BaseStream.Position < baseStreamLength) {
          try {
            lastTimeStamp = ReadTimestampOfSample(binReader, baseStreamLength, lastTimeStamp, out bool IsSupportSample);
          } catch (Exception ex) {
            break;
          }
        }
        return lastTimeStamp;
      }
    } else {
      // -1 marks a stream with no data, distinct from 0 for a header with no samples.
      return -1;
    }
  }
  
  #endregion Samples - FileTime
  #endregion Samples

  #region Downsampling

  internal IndexTable ReadIndexTable() {
    IndexTable table = new IndexTable();
    if (StreamData != null) {
      InitSampleStreaming();

      long lastTimeStamp = 0;
      using (BinaryReader binReader = new BinaryReader(StreamData, System.Text.Encoding.Default, true))
      {
        long baseStreamLength = binReader.BaseStream.Length;
        long currentPos = binReader.BaseStream.Position;
        while (binReader.BaseStream.Position < baseStreamLength) {
          try {
            lastTimeStamp = ReadTimestampOfSample(binReader, baseStreamLength, lastTimeStamp, out bool IsSupportSample);
            // Only samples flagged as support samples are indexed, each with the stream position
            // where its record starts, so a later seek lands on the timestamp field.
            if (IsSupportSample)
              table.Add(new IndexTableEntry(lastTimeStamp, currentPos));
            currentPos = binReader.BaseStream.Position;
          } catch (Exception ex) {
            break;
          }
        }
      }
    }
    return table;
  }

  #region GetTcIoTBinaryStreamSamples

  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance. The startEntry of the index table is considered.
  /// </summary>
  /// <param name="StartTime">The start time</param>
  /// <param name="EndTime">The end time</param>
  /// <param name="startEntry">The entry of the indextable, which is considered to start at. Usually found by <see cref="IndexTable.GetRelevantEntry(long)"/> </param>
  public IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples(long StartTime, long EndTime, IndexTableEntry startEntry) {
    return _TrimSamples(GetJsonStreamSamples(startEntry),StartTime, EndTime);
  }

  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance. The startEntry of the index table is considered.
  /// </summary>
  /// <param name="StartTime">The start time</param>
  /// <param name="EndTime">The end time</param>
  /// <param name="DownSamplingFactor">The downsampling factor</param>
  public IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples(long StartTime, long EndTime, uint DownSamplingFactor) {
    // Thinning is applied after trimming, so the kept samples are every n-th of the trimmed range,
    // e.g. a factor of 3 keeps indices 0, 3, 6; a factor of 0 throws on the modulo.
    return GetJsonStreamSamples(StartTime, EndTime).Where((x, i) => i % DownSamplingFactor == 0);
  }

  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance. The startEntry of the index table is considered.
  /// </summary>
  /// <param name="DownSamplingFactor">The downsampling factor</param>
  public IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples(uint DownSamplingFactor) {
    return GetJsonStreamSamples().Where((x, i) => i % DownSamplingFactor == 0);
  }

  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance. The startEntry of the index table is considered.
  /// </summary>
  /// <param name="StartTime">The start time</param>
  /// <param name="EndTime">The end time</param>
  public IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples(long StartTime, long EndTime) {
    return _TrimSamples(GetJsonStreamSamples(null),  StartTime,  EndTime);
  }

  private IEnumerable<TcIoTJsonStreamSample> _TrimSamples(IEnumerable<TcIoTJsonStreamSample>  Samples, long StartTime, long EndTime) {
    TcIoTJsonStreamSample previousSample = null;
    foreach (var sample in Samples) {
      // A sample is emitted one step late: each sample is yielded only once a later one passes
      // StartTime, so the last sample at or before StartTime is kept as the value valid at the
      // range start.
      if (previousSample != null && sample.Timestamp > StartTime) {
        yield return previousSample;
      }
      previousSample = sample;
      // Reading stops at the first sample at or beyond EndTime; that sample is still yielded after
      // the loop, so the range is closed on both ends by one sample each.
      if (previousSample.Timestamp >= EndTime) {
        break;
        
      }
    }
    // On empty input nothing is yielded; otherwise the final held sample is always yielded, even
    // when every sample lies before StartTime.
    if (previousSample != null) {
      yield return previousSample;
    }
  }
  
  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance.
  /// </summary>
  public IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples() {
    return GetJsonStreamSamples(null);
  }

  private IEnumerable<TcIoTJsonStreamSample> GetJsonStreamSamples(IndexTableEntry startEntry) {
    // is there content readable in StreamData?
    if (StreamData != null) {
      InitSampleStreaming();
      TcIoTJsonStreamSample returnSample = null;
      using (BinaryReader binRead = new BinaryReader(StreamData, System.Text.Encoding.Default, true))
      {
        long baseStreamLength = binRead.BaseStream.Length;
        var prevTimestamp = 0L;
        
        long lastPosition = binRead.BaseStream.Position;
        while (lastPosition < baseStreamLength) {
          // The jump to the index entry happens only after one sample has been read from the start
          // of the data, so the header-adjacent first sample is always produced before seeking
          // ahead; the entry is then cleared so the jump occurs once.
          if (startEntry != null && returnSample != null) {
            lastPosition = startEntry.Position;
            // Stepping back one cycle time makes the first sample read at the index position
            // compute its head timestamp as exactly the indexed time, since a head timestamp is
            // the previous timestamp plus the cycle time.
            prevTimestamp = startEntry.Timestamp - Header.CycleTime; // need to get the sample 1 cycletime too early to calc the difference
            startEntry = null;
          }

          returnSample =  ReadSample(binRead, baseStreamLength, ref lastPosition,  prevTimestamp, returnSample);
          if (returnSample == null)
            break;
          prevTimestamp = returnSample.Timestamp;
          yield return returnSample;
        }
      }
    }
  }

  private TcIoTJsonStreamSample ReadSample(BinaryReader reader, long StreamLength, ref long lastPosition, long prevTimestamp, TcIoTJsonStreamSample previousSample) {
    try {
      if (reader.BaseStream.Position != lastPosition)
        reader.BaseStream.Seek(lastPosition, SeekOrigin.Begin);

      TcIoTJsonStreamSample sample =  ReadSample(reader,StreamLength, prevTimestamp, previousSample);
      lastPosition = reader.BaseStream.Position;
      LastReadBinarySample = sample;
      return sample;
    } catch (Exception ex) {
      return null;
    }
  }
  /// <summary>
  /// Retrieves a <see cref="IEnumerable{T}"/> of <see cref="TcIoTJsonStreamSample"/> samples of this <see cref="TcIoTJsonStream"/> instance.
  /// </summary>
  public IEnumerable<TcIoTJsonStreamSample> GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime) {
    if (StreamData == null)
      return Enumerable.Empty<TcIoTJsonStreamSample>();

    return _GetIndexedSamples(startTime, endTime, indicees, DownSampledSampleTime);
  }

  private IEnumerable<TcIoTJsonStreamSample> _GetIndexedSamples(long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime) {
    InitSampleStreaming();
    using (BinaryReader binRead = new BinaryReader(StreamData, System.Text.Encoding.Default, true))
    {
      long baseStreamLength = StreamData.Length;
      foreach (var sample in _GetIndexedSamples(binRead, baseStreamLength, startTime, endTime, indicees, DownSampledSampleTime)) {
        if (sample == null) break;
        // Samples with a zero or negative timestamp are skipped rather than ending the sequence; a
        // null sample, from a failed read, ends it.
        if (sample.Timestamp <= 0) continue;
        yield return sample;
      }
    }
  }

  private IEnumerable<TcIoTJsonStreamSample> _GetIndexedSamples(BinaryReader reader, long StreamLength,
      long startTime, long endTime, IndexTable indicees, long DownSampledSampleTime) {
    
    TcIoTJsonStreamSample lastSample = TryReadSample(reader, StreamLength, 0, null);
    if (lastSample == null)
      yield break;
    long lastTimestamp = lastSample.Timestamp;
      long nextTimeStamp;
    // The first sample is read from position 0 after the header; when it is already inside the
    // range it is returned and the next target time is one downsampled step later, e.g. 1000 + 500
    // = 1500.
    if (lastSample.Timestamp >= startTime) { // if first sample is already in requested time then return it
      yield return lastSample;
      nextTimeStamp = lastSample.Timestamp + DownSampledSampleTime;
    } else {
      nextTimeStamp = startTime;
    }

    int nextEntry = 0;
    // With an empty table no index entry is ever reached and samples are read in sequence.
    long nextEntryTime = indicees.Count > 0 ? indicees[0].Timestamp : long.MaxValue;
    long nextPosition = reader.BaseStream.Position;
    while (reader.BaseStream.Position < StreamLength && nextTimeStamp <= endTime) {

      if (nextPosition != reader.BaseStream.Position)
        StreamData.Seek(nextPosition, SeekOrigin.Begin);

      // When the next target time has passed an index entry, the reader jumps forward to the
      // latest entry not later than the target instead of reading every sample in between.
      if (nextEntryTime <= nextTimeStamp && nextEntry < indicees.Count) {
        // we exceeded the cycletime of one of the indicees
        for (int i = nextEntry+1; i < indicees.Count; i++) {
          // search last matching index
          if (indicees[i].Timestamp > nextTimeStamp)
          {
            break;
          }
          nextEntry = i;
          nextEntryTime = indicees[i].Timestamp;
        }

        var nextIndex = indicees[nextEntry];
        StreamData.Seek(nextIndex.Position, SeekOrigin.Begin);
        
        // it should be enough to start at timestamp - cycletime, because the timestamp could be a resamplingtime and no data sample,
        //   thus the value valid at timestamp is given by the sample before
        //   but we need to cover the special case where the last index is met exactly/(nearly)
        //   therefore send the index timestamp - cycletime, for timestamp comparision resulting in the last index
        //   e.g. olds sample was at 1.0s; next downsampling is scheduled at 1.5, cycletime is 100ms = 0.1s,
        //      so the new sample is at 1.6, but we need to send the sample at 1.5 aka the index we met exactly,
        //      because exc=1.5 and sampletime=1.6 would interpolate and not send the sample at exactly 1.5s
        lastSample = TryReadSample(reader, StreamLength, nextIndex.Timestamp- Header.CycleTime, lastSample); // load next sample
        if (lastSample == null)
          yield break;
        lastTimestamp = lastSample.Timestamp;
        
        if (++nextEntry < indicees.Count)
          nextEntryTime = indicees[nextEntry].Timestamp;
      }

      // load next samples until the next downsampling time is reached
      while (nextTimeStamp > lastSample.Timestamp && reader.BaseStream.Position < StreamLength) {
        lastSample = TryReadSample(reader, StreamLength, lastTimestamp, lastSample);
        if (lastSample == null)
          yield break;
        lastTimestamp = lastSample.Timestamp;
      }

      // The position after the yielded sample is remembered because the caller may move the shared
      // stream between iterations, and the loop reseeks to it before continuing.
      if (nextTimeStamp <= lastSample.Timestamp) {
        nextPosition = reader.BaseStream.Position;
        yield return lastSample;
        nextTimeStamp += DownSampledSampleTime;
      }
    }
  }

  private TcIoTJsonStreamSample TryReadSample(BinaryReader reader, long StreamLength, long prevTimestamp, TcIoTJsonStreamSample previousSample) {
    try {
      LastReadBinarySample = ReadSample(reader, StreamLength, prevTimestamp, previousSample);
      return LastReadBinarySample;
    } catch (Exception ex) {
      return null;
    }
  }

  private TcIoTJsonStreamSample ReadSample(BinaryReader reader, long baseStreamLength, long prevTimestamp, TcIoTJsonStreamSample previousSample) {
    byte[] data;
    var tiempo = ReadSampleData(reader, baseStreamLength, prevTimestamp, previousSample, out data);
    return new TcIoTJsonStreamSample(tiempo, data);
  }

  private long ReadSampleTimestamp(BinaryReader binReader, long lastTimeStamp)
  {
    var sampleHeadTimestamp = _ReadHeadTimestamp(binReader, lastTimeStamp);

    // With per-sample timestamps the stored 8-byte value overrides the derived head timestamp, but
    // the head value is still read first so the reader stays aligned.
    if (Header.HasFlag(AnalyticsHeaderFlags.SampleTimeStamp))
      return binReader.ReadFileTime(Header.IsDcTime());

    return sampleHeadTimestamp;
  }

  /// <summary>
  /// Returns the head timestamp of a sample
  /// </summary>
  /// <param name="binReader"></param>
  /// <param name="lastTimeStamp"></param>
  /// <returns></returns>
  private long _ReadHeadTimestamp(BinaryReader binReader, long lastTimeStamp) {
    // A head timestamp is stored only once, before the first sample; every later head timestamp is
    // derived as previous + CycleTime, e.g. 1000 + 100 = 1100.
    if (lastTimeStamp == 0 && Header.HasFlag(AnalyticsHeaderFlags.HeadTimeStamp))
      return binReader.ReadFileTime(Header.IsDcTime());

    return lastTimeStamp + Header.CycleTime;
  }
  
  private long ReadSampleData(BinaryReader binReader, long baseStreamLength, long prevTimestamp, TcIoTJsonStreamSample previousSample, out byte[] data) {
    var sampleTimestamp = ReadSampleTimestamp(binReader, prevTimestamp);

    if (!Header.IsCompressed()) {
      data = binReader.ReadBytes((int)Header.DataSize);
    } else {
      // In compressed streams a sample after the first returns null data and only its timestamp.
      if (previousSample != null) {
        data = null;
        return sampleTimestamp;
      } else {
        data = binReader.ReadBytes((int)Header.DataSize);
      }
    }
    return sampleTimestamp;
  }


  // reads the timestamp of a sample without serializing the data. The BinaryReader only proceeds and reads over the sampledata
  // therefore it is way faster then using ReadSample which internally uses #ReadSampleData
  private long ReadTimestampOfSample(BinaryReader binReader, long baseStreamLength, long lastTimeStamp, out bool IsSupportSample) {
    IsSupportSample = false;
    var sampleTimestamp = ReadSampleTimestamp(binReader, lastTimeStamp);

    // With delta compression only the first sample (lastTimeStamp 0) carries a full data block;
    // later samples are assumed to have no data bytes to skip, matching ReadSampleData, which
    // reads data only when there is no previous sample.
    if ((Header.CompressionMethod != TcIoTStreamCompressionMethod.DeltaCompression) || (lastTimeStamp == 0)) {
      binReader.BaseStream.Seek(Header.DataSize, SeekOrigin.Current);
    }

    return sampleTimestamp;
  }
  #endregion GetTcIoTBinaryStreamSamples

  private void InitSampleStreaming() {
    // Each read pass rewinds and re-reads the header, so after this call the stream sits at the
    // first sample record.
    StreamData.Seek(0, SeekOrigin.Begin);

    Header?.Dispose();
    Header = new TcIoTBinaryStreamHeader(StreamData);
  }
  #endregion Downsampling

  #region IEnumerable<TcIoTStreamSample> Member
  /// <summary>
  /// Gets a <see cref="TcIoTStreamSample"/>s between from and to.
  /// </summary>
  /// <param name="from">The start timestamp.</param>
  /// <param name="to">The to timestamp.</param>
  /// <returns>A collection representing the TcIoTBinaryStreamSamples</returns>
  public IEnumerable<TcIoTStreamSample> GetSamples(long from, long to) {
    return _StreamSamples.Where(s => (s.Timestamp >= from) && (s.Timestamp <= to)).OrderBy(s => s.Timestamp);
  }

  /// <summary>
  /// Gets a <see cref="TcIoTStreamSample"/>s between from and to with an upsample factor of the nTh sample
  /// </summary>
  /// <param name="from">The start timestamp.</param>
  /// <param name="to">The to timestamp.</param>
  /// <returns>A collection representing the TcIoTBinaryStreamSamples</returns>
  public IEnumerable<TcIoTStreamSample> GetNthSamples(long from, long to, int nTh) {
    // The n-th filter uses the index in the full list, not within the time range.
    return _StreamSamples.Where((s, index) => (s.Timestamp >= from) && (s.Timestamp <= to) && (index % nTh == 0)).OrderBy(s => s.Timestamp);
  }

  /// <summary>
  /// reads the samples from the stream. If sampleCount < 0 all samples are read, if greater then 1, the first sampleCount samples will be read.
  /// </summary>
  /// <param name="sampleCount"></param>
  public void ReadStreamSamples(int sampleCount = -1) {
    ParseBinaryStream(false, sampleCount);
  }

  /// <summary>
  /// reads the last sample from the stream and adds it to the internal list of samples.
  /// </summary>
  public void ReadStreamLastSample() {
    if (Header.CompressionMethod != TcIoTStreamCompressionMethod.DeltaCompression) {
      // read last record 
      using (BinaryReader BitRd = new BinaryReader(StreamData, System.Text.Encoding.Default, true))
      {
        try {
          // The last record is located from the end as data size plus sample head size; this only
          // works for fixed-size records, so delta-compressed streams are skipped.
          BitRd.BaseStream.Seek(-1 * (Header.DataSize + Header.SampleHeadSize), SeekOrigin.End);
          long timestamp = BitRd.ReadFileTime(Header.IsDcTime());
          byte[] data = BitRd.ReadBytes((int)Header.DataSize);

          _StreamSamples.Add(new TcIoTJsonStreamSample(timestamp, data));
        } catch (Exception ex) {
          //not able to read, nothing to do, just don't crash
        }
      }
    }
  }
  #endregion IEnumerable<TcIoTStreamSample> Member

  #region Read/Write stream
  /// <summary>
  /// Parses the stream.
  /// </summary>
  /// <param name="onlyHeader">if set to <c>true</c> just the header will be parsed.</param>
  /// <param name="sampleCount">the amount of samples to parse. Smaller 0 indicates all, greater 0 one to parse.</param>
  protected void ParseBinaryStream(bool onlyHeader, int sampleCount = -1) {
    // An empty stream is ignored, and the existing samples are kept.
    if (DataLength == 0) return;
    if (onlyHeader) {
      InitSampleStreaming();
      return;
    }
    // Existing samples are cleared before re-reading, so the list always reflects the binary data
    // only.
    ClearSamples();
    if (sampleCount < 0) {
      _StreamSamples.AddRange(GetJsonStreamSamples());
    } else {
      _StreamSamples.AddRange(GetJsonStreamSamples().Take(sampleCount));
    }
  }
  #endregion Read/Write stream
  #region IDisposable Support

  protected override void Dispose(bool disposing) {
    if (!disposedValue) {
      disposedValue = true;
    }

    base.Dispose(disposing);
  }
  #endregion IDisposable Support
}

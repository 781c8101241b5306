/*
 * Gives every rule member one way to report messages and to act on the measurement engine held in
 * Env. The link, pipeline and source helpers catch exceptions and return a RULE_ENGINE_ERROR code
 * instead of throwing, so callers chain steps by checking for ERROR_OK. Messages leave through
 * MessageEvent, and OnMessage lets a member re-raise another member's messages tagged with its own
 * MemberID. GetDataTypeDesc builds XML data-type descriptions for STRING(n), TIME and LTIME names.
 */
using System.Text.RegularExpressions;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;


internal abstract class RuleEngineMember
{
    #region protected
    protected int MemberID { get; set; }

    protected IRuleEngineEnvironment Env { get; private set; }
    #endregion

    #region event-handling
    public event EventHandler<RuleEngineMessageArgs> MessageEvent;

    /// <summary>
    /// Has the EventHandler shape, so it can subscribe to another member's MessageEvent. It appends
    /// " in '&lt;MemberID&gt;'" and keeps the message type, but passes ERROR_OK and null instead of
    /// the original code and exception. Example: 'Link failed' re-raised by member 7 becomes "Link
    /// failed in '7'".
    /// </summary>
    protected void OnMessage(object sender, RuleEngineMessageArgs e)
    {
        this.RaiseMessage(new RuleEngineMessageArgs($"{e.Message} in '{MemberID}'", e.EventType, RULE_ENGINE_ERROR.ERROR_OK, null));
    }

    /// <summary>
    /// With no subscriber the message is dropped.
    /// </summary>
    protected virtual void RaiseMessage(RuleEngineMessageArgs msg)
    {
        this.MessageEvent?.Invoke(this, msg);
    }
    #endregion

    public RuleEngineMember(IRuleEngineEnvironment env)
    {
        Env = env;
    }

    /// <summary>
    /// Returns an XML DataTypes block for STRING(n), TIME or LTIME, and an empty string for
    /// anything else. The STRING pattern is case-sensitive and allows no spaces, while TIME and
    /// LTIME are compared after upper-casing, so 'time' matches but 'string(10)' does not.
    /// </summary>
    protected string GetDataTypeDesc(string typeName)
    {
        string regexPattern = @"^STRING\((\d+)\)$";
        Match match = Regex.Match(typeName, regexPattern);
        int size; ;

        // Worked example: STRING(80) gives 80 * 8 + 8 = 648 bits. A digit run too large for int
        // fails TryParse and falls through to the TIME checks.
        if (match.Success && int.TryParse(match.Groups[1].Value, out size))
        {
            // extract size out of type-info and add 1 Byte for termiator (\0)
            size = (size * 8) + 8;

            return $@"<DataTypes>
  <DataType>
    <Name StringType=""true"">{typeName}</Name>
    <BitSize>{size}</BitSize>
  </DataType>
</DataTypes>";
        }
        else if (typeName.ToUpper() == "TIME")
        {
            // TIME and LTIME get fixed sizes of 32 and 64 bits and the same base-type GUID.
            return "<DataTypes><DataType><Name>TIME</Name>" +
                "<BitSize>32</BitSize>" +
                "<BaseType GUID=\"FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF\"/></DataType>\r\n</DataTypes>";
        }
        else if (typeName.ToUpper() == "LTIME")
        {
            return "<DataTypes><DataType><Name>LTIME</Name>" +
                "<BitSize>64</BitSize>" +
                "<BaseType GUID=\"FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF\"/></DataType>\r\n</DataTypes>";
        }
        return "";
    }
    /// <summary>
    /// The first attempt is silent; only a failure triggers the reporting retry. A failure that
    /// clears on retry therefore raises no message, and a lasting one raises exactly one.
    /// </summary>
    protected RULE_ENGINE_ERROR CreateEngineLink(IEngineMember source, IEngineMember sink, IPipeline pipeline = null, string customSymbolName = null) // overload-method to make it easier to call this method
    {
        RULE_ENGINE_ERROR retVal = this._CreateEngineLinkInternal(source, sink, pipeline, customSymbolName, false);

        if (retVal != RULE_ENGINE_ERROR.ERROR_OK) // retry failed linking, this time reporting the failure
        {
            retVal = this._CreateEngineLinkInternal(source, sink, pipeline, customSymbolName, true);
        }
        return retVal;
    }

    /// <summary>
    /// A data-pointer source is linked by the sink itself when the sink is a module input, logger
    /// or trigger. An external input is linked through the pipeline's input mapping when a pipeline
    /// is given. Other data-pointer sinks, and external inputs without a pipeline, fall back to
    /// Env.Engine.CreateLink.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateEngineLinkInternal(IEngineMember source, IEngineMember sink, IPipeline pipeline, string customSymbolName = null, bool raiseMessage = true)
    {
        bool needsLinking = false;
        bool needsRemapping = false;
        try
        {
            if (source is IDataPointerSource dataPointerSource)
            {
                if (sink is IModuleInputPointer modulInput)
                {
                    modulInput.SetLink(dataPointerSource);
                }
                else if(sink is ILoggerBase logger) 
                {
                    logger.AddLink(dataPointerSource, customSymbolName);
                }
                else if (sink is ITrigger trigger) 
                {
                    trigger.AddLink(dataPointerSource, customSymbolName);
                }
                else
                {
                    needsLinking = true; // add link in engine because this member does not know how to link
                }
            }
            else if (source is IExternalInput externalInput)
            {
                if(pipeline != null)
                {
                    pipeline.InputMapping.CreateLink(externalInput, sink, customSymbolName);
                }
                else
                {
                    needsRemapping = true; // no pipeline given, so the link is created in engine
                }
            }

            if ((needsLinking || needsRemapping)) // if the link has not been created by the modules above, create it in engine 
            {
                // A null result becomes an exception, so it reaches the same catch, error code and
                // optional message as a throwing branch.
                if (Env.Engine.CreateLink(source, sink, false, customSymbolName) == null)
                {
                    throw new Exception("Engine-Link could not be created");
                }
            }
        }
        catch (Exception _ex)
        {
            if (raiseMessage)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Failed to create link from '{source}' to '{sink}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED, _ex));
            }
            return RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED;
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Makes one attempt, passing index to SetLink unchanged. Unlike CreateEngineLink, its message
    /// carries no exception.
    /// </summary>
    protected RULE_ENGINE_ERROR SetEngineLink(IModuleInputPointer sink, IDataPointerSource source, string customSymbolName = null, long[] index = null) // overload-method to make it easier to call this method
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;

        try
        {
            sink.SetLink(source, index);
        }
        catch (Exception _ex)
        {
            RaiseMessage(new RuleEngineMessageArgs($"Could not create link from '{source}' to '{sink}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED;
        }

        return retVal;
    }

    /// <summary>
    /// Returns ERROR_ENGINE_MEMBER_NOT_REMOVED both when the engine declines and when it throws,
    /// and raises no message in either case.
    /// </summary>
    protected RULE_ENGINE_ERROR RemoveEngineMember(IEngineMember member)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            if (!(Env.Engine.Remove(member)))
            {
                retVal = RULE_ENGINE_ERROR.ERROR_ENGINE_MEMBER_NOT_REMOVED;
            }
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_ENGINE_MEMBER_NOT_REMOVED;
        }
        return retVal;
    }

    /// <summary>
    /// pipeline is null whenever the result is not ERROR_OK. pipelineName only feeds the message:
    /// 'Could not create' when the engine returns null, 'Failed to create' with the exception when
    /// it throws.
    /// </summary>
    protected RULE_ENGINE_ERROR CreatePipeline(PipelineConfig config, string pipelineName, out IPipeline pipeline)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            pipeline = Env.Engine.CreatePipeline(config);
            if (pipeline == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not create " + pipelineName, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_CREATED;
            }
        }
        catch (Exception _ex)
        {
            pipeline = null;
            retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_CREATED;
            RaiseMessage(new RuleEngineMessageArgs("Failed to create " + pipelineName, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_CREATED, _ex));
        }

        return retVal;
    }

    /// <summary>
    /// A false return and an exception map to the same code, and no message is raised;
    /// RunEnginePipeline follows the same pattern.
    /// </summary>
    protected RULE_ENGINE_ERROR StartEnginePipeline(IPipeline pipeline)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            if (!pipeline.Start())
            {
                retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_STARTED; ;
            }
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_STARTED;
        }

        return retVal;
    }

    protected RULE_ENGINE_ERROR RunEnginePipeline(IPipeline pipeline)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {

            if (!pipeline.Run())
            {
                retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_RUNNING; ;
            }
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_RUNNING;
        }

        return retVal;
    }

    /// <summary>
    /// A null pipeline counts as stopped, and only an exception yields ERROR_PIPELINE_NOT_STOPPED.
    /// </summary>
    protected RULE_ENGINE_ERROR StopEnginePipeline(IPipeline pipeline)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            if (pipeline != null)
            {
                pipeline.Stop();
            }
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_STOPPED;
        }

        return retVal;
    }

    /// <summary>
    /// Succeeds only if Start returns true and the source then reports IsRunning; IsRunning is
    /// skipped when Start already failed.
    /// </summary>
    protected RULE_ENGINE_ERROR StartEngineSource(IExternalSource source)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            if (!source.Start() || !source.IsRunning)
            {
                retVal = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_STARTED; ;
            }
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_STARTED;
        }

        return retVal;
    }

    /// <summary>
    /// There is no null check here, so a null source ends in the caught exception and
    /// ERROR_INPUTSOURCE_NOT_STOPPED.
    /// </summary>
    protected RULE_ENGINE_ERROR StopEngineSource(IExternalSource source)
    {
        RULE_ENGINE_ERROR retVal = RULE_ENGINE_ERROR.ERROR_OK;
        try
        {
            source.Stop();
        }
        catch (Exception _ex)
        {
            retVal = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_STOPPED;
        }

        return retVal;
    }


}

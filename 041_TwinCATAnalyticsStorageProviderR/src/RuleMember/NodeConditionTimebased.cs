/*
 * Implements the time-based condition node, which produces a condition result from time alone. It
 * uses a calendar module for weekly or monthly recurrences, or a min/max/average interval module
 * fed by the rule timeline for fixed intervals. With a time-interval duration, a timer module
 * takes the calendar event or the interval's 'New Result', and the timer output becomes the
 * condition result. CreateModules builds and links the modules, SetModuleParameters converts the
 * configured days, months, time of day and intervals into module parameters, and
 * CreateNodeInputOutputs attaches the timeline input and registers the result output.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using static TwinCAT.Analytics.StorageProvider.RuleEngine.Helper.RuleEngineConstants;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Built on ConditionNodeBase like the event-based condition; hasParentCondition is passed
    /// through unchanged.
    /// </summary>
    class NodeConditionTimebased : ConditionNodeBase
    {
        /// <summary>
        /// TcIoT props
        /// </summary>
        public override TcIoTAlySPConditionTimebasedProperties NodeProps
        {
            get
            {
                // Parsed from the node configuration on every read, so each access works on a
                // fresh copy.
                return Newtonsoft.Json.JsonConvert.DeserializeObject
                    <TcIoTAlySPConditionTimebasedProperties>(NodeConfig.NodeProperties.ToString());
            }
        }

        public NodeConditionTimebased(IRuleEngineEnvironment env, IStage stage,
                    TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.TcIoTAlySPRuleNodeConfiguration nodeConfig,
                    bool hasParentCondition) : base(env, stage, nodeConfig, hasParentCondition)
        {

        }

        /// <summary>
        /// Create all modules and initialize modulelist
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateModules()
        {
            // All four module types are looked up first, so a missing type fails the node even
            // when this configuration does not use it.
            RULE_ENGINE_ERROR errorCode = RULE_ENGINE_ERROR.ERROR_OK;

            IModuleInfo moduleInfoCalendar = GetModuleInfo("CTcAlyCalendar");
            if (moduleInfoCalendar == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND; }

            IModuleInfo moduleInfoAvgInterval = GetModuleInfo("CTcAlyMinMaxAvgInterval_1Ch");
            if (moduleInfoAvgInterval == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND; }

            IModuleInfo moduleInfoTimer = GetModuleInfo("CTcAlyTimer_1Ch");
            if (moduleInfoTimer == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND; }

            IModuleInfo moduleInfoEdgeCounter = GetModuleInfo("CTcAlyEdgeCounter_1Ch");
            if (moduleInfoEdgeCounter == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND; }




            // Weekly and monthly conditions share the calendar module and differ only in the
            // parameters written in SetModuleParameters.
            if (NodeProps.ConditionType ==
                TcIoTAlySPConditionTimebasedTypes.Monthly
                || NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Weekly)
            {
                IModule moduleCalendar = AddModule(moduleInfoCalendar, $"{NodeConfig.NodeID}_Calendar");
                if (moduleCalendar == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED; }


                // The timer is named '<NodeID>_Timer2' and linked to the calendar's 'Event', and
                // the method returns right after the link.
                if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
                {
                    IModule moduleTimer = AddModule(moduleInfoTimer, $"{NodeConfig.NodeID}_Timer2");
                    if (moduleTimer == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED; }

                    IModuleOutput outputCalendar = FindModuleOutputByName(moduleCalendar, "Event");
                    if (outputCalendar == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; }

                    IModuleInputPointer inputTimer = FindModuleInputByName(moduleTimer, "Input");
                    if (inputTimer == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND; }

                    errorCode = SetEngineLink(inputTimer, outputCalendar, null, null);

                    return errorCode;
                }
            }
            else if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Interval)
            {
                // The interval module's 'New Result' pin is the interval signal, used either
                // directly as the result or as the timer input.
                IModule moduleAvgInterval = AddModule(moduleInfoAvgInterval, $"{NodeConfig.NodeID}_MinMaxAvgInterval");
                if (moduleAvgInterval == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED; }

                IModuleOutput outputAvgInterval = FindModuleOutputByName(moduleAvgInterval, "New Result");
                if (outputAvgInterval == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; }



                if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
                {
                    IModule moduleTimer = AddModule(moduleInfoTimer, $"{NodeConfig.NodeID}_Timer2");
                    if (moduleTimer == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED; }

                    IModuleInputPointer inputTimer = FindModuleInputByName(moduleTimer, "Input");

                    errorCode = SetEngineLink(inputTimer, outputAvgInterval, null, null);

                    return errorCode;
                }
            }







            return errorCode;
        }

        /// <summary>
        /// Set parameters for created modules
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR SetModuleParameters()
        {
            RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;

            // Weekly: recurrence mode Weekly, the weekday mask from GetDayOfWeek, and the UTC time
            // of day from _SetTimeValue.
            if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Weekly)
            {
                IModule calendarModule = FindModuleByModuleTypeName("CTcAlyCalendar", false);
                if (calendarModule == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                error = FindWriteModuleParameter(calendarModule, "Recurrence Mode", E_ALY_RecurrenceMode.Weekly.ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }

                error = FindWriteModuleParameter(calendarModule, "Day Of Week Mask", GetDayOfWeek().ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }

                error = FindWriteModuleParameter(calendarModule, "Time", _SetTimeValue(NodeProps.AbsoluteTime.Hours, NodeProps.AbsoluteTime.Minutes, NodeProps.AbsoluteTime.Seconds).ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }
            }
            else if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Monthly)
            {
                IModule calendarModule = FindModuleByModuleTypeName("CTcAlyCalendar", false);
                if (calendarModule == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                // Monthly conditions use the calendar's Yearly recurrence restricted by a month
                // mask. The day is either the last day of the month or a fixed date, and the time
                // of day is converted like the weekly one.
                error = FindWriteModuleParameter(calendarModule, "Recurrence Mode", E_ALY_RecurrenceMode.Yearly.ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }

                error = FindWriteModuleParameter(calendarModule, "Month Of Year Mask", GetMonthOfYear().ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }

                if (NodeProps.MonthSelection == TcIoTAlySPConditionDurationMonthDay.LastDay)
                {
                    error = FindWriteModuleParameter(calendarModule, "Recurrence Specification", E_ALY_RecurrenceSpecification.Last.ToString(), false);

                    if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }
                }
                else if (NodeProps.MonthSelection == TcIoTAlySPConditionDurationMonthDay.Date)
                {
                    error = FindWriteModuleParameter(calendarModule, "Day", NodeProps.Day.ToString(), false);

                    if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }
                }


                error = FindWriteModuleParameter(calendarModule, "Time", _SetTimeValue(NodeProps.AbsoluteTime.Hours, NodeProps.AbsoluteTime.Minutes, NodeProps.AbsoluteTime.Seconds).ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }
            }
            else if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Interval)
            {
                IModule moduleAvgInterval = FindModuleByModuleTypeName("CTcAlyMinMaxAvgInterval_1Ch", false);
                if (moduleAvgInterval == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                // The interval length in ns comes from the configured number and unit via
                // Converter.GetIntervalTimeNs.
                error = FindWriteModuleParameter(moduleAvgInterval, "Interval", Converter.GetIntervalTimeNs(NodeProps.ContinousInvervalNumber, NodeProps.ContinousIntervalTimeUnit).ToString()
                    , false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }
            }


            if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
            {
                // The last timer module is taken, which is the '_Timer2' created for the duration.
                IModule timerModule = Modules.LastOrDefault(a => a.ModuleInstance?.ModuleInfo.Name == "CTcAlyTimer_1Ch").ModuleInstance;
                if (timerModule == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                error = FindWriteModuleParameter(timerModule, "Interval",
                    Converter.GetIntervalTime(NodeProps.Duration.Hours, NodeProps.Duration.Minutes, NodeProps.Duration.Seconds).ToString(), false);

                if (error != RULE_ENGINE_ERROR.ERROR_OK) { return error; }

                error = FindWriteModuleParameter(timerModule, "Timer Mode", E_ALY_TimerMode.TP.ToString(), false);
            }

            return error;
        }

        /// <summary>
        /// Create node inputs/outputs and set values
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {
            // SingleFlag conditions register the calendar 'Event' or the interval 'New Result'
            // directly; TimeInterval registers the timer output instead.
            if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Weekly
                || NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Monthly)
            {
                if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.SingleFlag)
                {
                    IModule calendarModule = FindModuleByModuleTypeName("CTcAlyCalendar", false);
                    if (calendarModule == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                    IModuleOutput calendarModuleOutput = FindModuleOutputByName(calendarModule, "Event");
                    if (calendarModuleOutput == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; }

                    AddConditionResultOutput(calendarModuleOutput);
                }
            }
            else if (NodeProps.ConditionType == TcIoTAlySPConditionTimebasedTypes.Interval)
            {
                IModule intervalAvgModule = FindModuleByModuleTypeName("CTcAlyMinMaxAvgInterval_1Ch", false);
                if (intervalAvgModule == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                IModuleInputPointer intervalModuleInput = FindModuleInputByName(intervalAvgModule, "Input");
                if (intervalModuleInput == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND; }

                // The interval module takes the rule timeline under the fixed Timeline ID, so the
                // rule links it to the source timeline like any other input.
                Inputs.Add(new NodeInput(ModuleInputNames.Timeline, intervalModuleInput));


                if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.SingleFlag)
                {
                    IModuleOutput intervalAvgModuleOutput = FindModuleOutputByName(intervalAvgModule, "New Result");
                    if (intervalAvgModuleOutput == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; }

                    AddConditionResultOutput(intervalAvgModuleOutput);
                }
            }


            if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
            {
                IModule durationTimerModl = FindModuleByModuleTypeName("CTcAlyTimer_1Ch", true);
                if (durationTimerModl == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND; }

                IModuleOutput durationTimerOutput = FindModuleOutputByName(durationTimerModl, "Output");
                if (durationTimerOutput == null) { return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; }

                AddConditionResultOutput(durationTimerOutput);
            }



            return RULE_ENGINE_ERROR.ERROR_OK;
        }




        //helper functions
        #region Logic


        private int GetDayOfWeek()
        {
            // Moves each weekday bit one position up and wraps the seventh bit to the lowest
            // position. Example: WeekdayChecked 0x41, with bits 0 and 6 set, gives 0x02 + 0x01 =
            // 0x03. Bits above the seventh are ignored.
            int _dayOfWeek = 0;
            if ((NodeProps.WeekdayChecked & 0x01) != 0)
            {
                _dayOfWeek += 0x02;
            }
            if ((NodeProps.WeekdayChecked & 0x02) != 0)
            {
                _dayOfWeek += 0x04;
            }
            if ((NodeProps.WeekdayChecked & 0x04) != 0)
            {
                _dayOfWeek += 0x08;
            }
            if ((NodeProps.WeekdayChecked & 0x08) != 0)
            {
                _dayOfWeek += 0x10;
            }
            if ((NodeProps.WeekdayChecked & 0x10) != 0)
            {
                _dayOfWeek += 0x20;
            }
            if ((NodeProps.WeekdayChecked & 0x20) != 0)
            {
                _dayOfWeek += 0x40;
            }
            if ((NodeProps.WeekdayChecked & 0x40) != 0)
            {
                _dayOfWeek += 0x01;
            }

            return _dayOfWeek;
        }
        private int GetMonthOfYear()
        {
            // Copies the twelve lowest month bits unchanged and drops all higher bits, e.g.
            // MonthChecked 0x1005 gives 0x005.
            int MonthOfYear = 0;

            if ((NodeProps.MonthChecked & 0x01L) != 0L)
            {
                MonthOfYear += 0x001;
            }

            if ((NodeProps.MonthChecked & 0x02L) != 0L)
            {
                MonthOfYear += 0x002;
            }
            if ((NodeProps.MonthChecked & 0x04L) != 0L)
            {
                MonthOfYear += 0x004;
            }
            if ((NodeProps.MonthChecked & 0x08L) != 0L)
            {
                MonthOfYear += 0x008;
            }

            if ((NodeProps.MonthChecked & 0x10L) != 0L)
            {
                MonthOfYear += 0x010;
            }

            if ((NodeProps.MonthChecked & 0x20L) != 0L)
            {
                MonthOfYear += 0x020;
            }
            if ((NodeProps.MonthChecked & 0x40L) != 0L)
            {
                MonthOfYear += 0x040;
            }
            if ((NodeProps.MonthChecked & 0x80L) != 0L)
            {
                MonthOfYear += 0x080;
            }

            if ((NodeProps.MonthChecked & 0x100L) != 0L)
            {
                MonthOfYear += 0x100;
            }
            if ((NodeProps.MonthChecked & 0x200L) != 0L)
            {
                MonthOfYear += 0x200;
            }
            if ((NodeProps.MonthChecked & 0x400L) != 0L)
            {
                MonthOfYear += 0x400;
            }

            if ((NodeProps.MonthChecked & 0x800L) != 0L)
            {
                MonthOfYear += 0x800;
            }

            return MonthOfYear;
        }

        private ulong _SetTimeValue(int HourValue, int MinuteValue, int SecondValue)
        {
            // Converts a local time of day into the module's time value. The parts are parsed as
            // unsigned, so a negative part fails, reports ERROR_NODE_TIME_PARSING_ERROR and
            // returns 0. The seconds of the day become ticks, are shifted to UTC by the local
            // offset, wrapped into one day and multiplied by TCBaseToDcBaseFactor.
            bool _hourParsed = uint.TryParse(HourValue.ToString(), out uint _parsedHourValue);
            bool _minuteParsed = uint.TryParse(MinuteValue.ToString(), out uint _parsedMinuteValue);
            bool _secondParsed = uint.TryParse(SecondValue.ToString(), out uint _parsedSecondValue);

            if (_hourParsed && _minuteParsed && _secondParsed)
            {
                // The offset is taken for the current moment, so the value is fixed when the
                // parameters are set, and a later daylight-saving change is not reflected.
                long localOffset = System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now).Ticks;
                long _timeOfDayTicks = _parsedHourValue * 3600;
                _timeOfDayTicks += _parsedMinuteValue * 60;
                _timeOfDayTicks += _parsedSecondValue;
                _timeOfDayTicks *= System.TimeSpan.TicksPerSecond;
                _timeOfDayTicks -= localOffset;

                // Example: 01:00 local at UTC+2 gives 3600 s minus 7200 s, which is -1 h, and
                // adding one day yields 23:00. 08:30 at UTC+2 gives 06:30. The modulo keeps
                // results below one day, e.g. 23:00 at UTC-5 becomes 04:00.
                if (_timeOfDayTicks < 0)
                {
                    _timeOfDayTicks += System.TimeSpan.TicksPerDay;
                }
                _timeOfDayTicks %= System.TimeSpan.TicksPerDay;
                return (ulong)(_timeOfDayTicks * TCBaseToDcBaseFactor);
            }

            RaiseMessage(new RuleEngineMessageArgs($"Error converting time in Node '{NodeID}'.",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_TIME_PARSING_ERROR));
            return 0;
        }
        #endregion


        /// <summary>
        /// Update all changed parameters frome TcAlysisPro properties
        /// </summary>
        /// <param name="parameterUpdates"></param>
        protected override void UpdateNodeProps(List<ParameterUpdate> parameterUpdates)
        {
            // Works on a fresh deserialized copy, so nothing changes until the copy is stored back
            // at the end.
            var props = NodeProps;
            System.Type tyNodeProps = props.GetType();
            if (tyNodeProps == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type",
                    RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
            }

            // Each update targets the property named by its own parameter.
            foreach (ParameterUpdate pu in parameterUpdates)
            {
                PropertyInfo PropInfo = tyNodeProps.GetProperty(pu.Parameter);

                if (PropInfo == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'",
                        RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                    continue;
                }

                // The value comes as text and is converted to the property's type.
                PropInfo.SetValue(props, new Newtonsoft.Json.Linq.JValue(pu.Value).ToObject(PropInfo.PropertyType));
            }
            // NodeProps is read anew from the configuration, so the changed props are written back to it.
            NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(props);
        }
    }
}

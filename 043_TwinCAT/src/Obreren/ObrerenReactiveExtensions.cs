using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.Obreren
{
	/// <summary>
	/// Supplies additional methods and extension of the basic <see cref="ObrerenClientExtensions"/> class.
	/// </summary>
	public static class ObrerenReactiveExtensions
	{
		/// <summary>
		/// Creates an observable sequence to watch for changes in a module parameter.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value whenever the underlying module parameter has changed.</returns>
		public static IObservable<object> ObrerenWhenValueChanged(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type)
		{
			// Forwards with NotificationSettings.Default. Further down, only its CycleTime is
			// read, and it is used as the polling period in milliseconds.
			return connection.ObrerenWhenValueChanged(module, tableID, subIndex, type, NotificationSettings.Default);
		}
		
		/// <summary>
		/// Creates an observable sequence to watch for changes in a module parameter.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value whenever the underlying module parameter has changed.</returns>
		public static IObservable<T> ObrerenWhenValueChanged<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex)
		{
			// Forwards the same way as the non-generic overload, with T fixed at compile time
			// instead of a runtime Type.
			return connection.ObrerenWhenValueChanged<T>(module, tableID, subIndex, NotificationSettings.Default);
		}

		/// <summary>
		/// Creates an observable sequence to watch for changes in a module parameter.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="settings">A <see cref="NotificationSettings"/> object that specifies the notification settings.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value whenever the underlying module parameter has changed.</returns>
		public static IObservable<T> ObrerenWhenValueChanged<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, NotificationSettings settings)
		{
			// Polls every CycleTime milliseconds, so 200 gives five reads per second. A value is
			// dropped only when it equals the one just before it, so a value that changes and then
			// returns to an earlier value is emitted each time. Equality uses the default comparer
			// of T, so T's Equals decides what counts as a change.
			return Observable.DistinctUntilChanged(
				connection.ObrerenPollParameter<T>(module, tableID, subIndex, TimeSpan.FromMilliseconds(settings.CycleTime))
			);
		}

		/// <summary>
		/// Creates an observable sequence to watch for changes in a module parameter.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <param name="settings">A <see cref="NotificationSettings"/> object that specifies the notification settings.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value whenever the underlying module parameter has changed.</returns>
		public static IObservable<object> ObrerenWhenValueChanged(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, NotificationSettings settings)
		{
			// With object values the comparison goes through object.Equals. Boxed numbers with
			// equal values therefore count as unchanged, while types without value equality are
			// compared by reference.
			return Observable.DistinctUntilChanged(
				connection.ObrerenPollParameter(module, tableID, subIndex, type, TimeSpan.FromMilliseconds(settings.CycleTime))
			);
		}
		
		/// <summary>
		/// Returns a sequence of module parameter values acquired based on notifications of a specified observable sequence.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <param name="trigger">The polling trigger sequence.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value whenever notification of <paramref name="trigger"/> occurs.</returns>
		public static IObservable<object> ObrerenPollParameter(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, IObservable<Unit> trigger)
		{
			// The read blocks and runs on the thread that delivers the trigger notification,
			// always with module index 1. If the read throws, Select routes the exception to
			// OnError and the sequence ends, so one failed read stops all later polling.
			return Observable.Select(trigger, o => connection.ObrerenReadParameter(module, tableID, subIndex, type, 1u));
		}
		
		/// <summary>
		/// Returns a sequence of module parameter values acquired at the specified polling interval.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <param name="period">The polling period.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value in each polling interval.</returns>
		public static IObservable<object> ObrerenPollParameter(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, TimeSpan period)
		{
			// Each tick's counter is replaced with Unit, so only the timing of Interval matters.
			// The timer starts per subscription, so two subscribers poll independently and cause
			// two reads per period.
			return connection.ObrerenPollParameter(module, tableID, subIndex, type, Observable.Select(Observable.StartWith(Observable.Interval(period)), (long e) => Unit.Default));
		}

		/// <summary>
		/// Returns a sequence of module parameter values acquired based on notifications of a specified observable sequence.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="trigger">The polling trigger sequence.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value whenever notification of <paramref name="trigger"/> occurs.</returns>
		public static IObservable<T> ObrerenPollParameter<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, IObservable<Unit> trigger)
		{
			// The check runs when the sequence is built, not when it is subscribed, so a null
			// connection fails at the call site instead of on the first tick.
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			// The read blocks and fails the same way as in the non-generic trigger overload.
			return Observable.Select(trigger, o => connection.ObrerenReadParameter<T>(module, tableID, subIndex, 1u));
		}
		
		/// <summary>
		/// Returns a sequence of module parameter values acquired at the specified polling interval.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="period">The polling period.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value in each polling interval.</returns>
		public static IObservable<T> ObrerenPollParameter<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, TimeSpan period)
		{
			// Uses the same tick-to-Unit mapping and per-subscription timer as the non-generic
			// period overload.
			return connection.ObrerenPollParameter<T>(module, tableID, subIndex, Observable.Select(Observable.StartWith(Observable.Interval(period)), (long e) => Unit.Default));
		}		
		
		/// <summary>
		/// Returns a sequence of module parameter values, tagged with timestamps, acquired at the specified polling interval.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="period">The polling period.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value in each polling interval.</returns>
		public static IObservable<ObrerenParameterChangedEventArgs> ObrerenPollParameterAnnotated<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, TimeSpan period)
		{
			// There is no DistinctUntilChanged here, so an event is produced for every poll,
			// changed or not. The event holds only the address and DateTime.Now taken when the
			// value arrives, which is the read time rather than the moment the device changed it.
			// The address is always in the Configuration area with 0 as its last component.
			return Observable.Select(connection.ObrerenPollParameter<T>(module, tableID, subIndex, period), (T o) => new ObrerenParameterChangedEventArgs(new ObrerenAddress(ObrerenArea.Configuration, module.ID, tableID, subIndex, 0), DateTime.Now));
		}

		/// <summary>
		/// Returns a sequence of module parameter values acquired based on notifications of a specified observable sequence.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <param name="trigger">The polling trigger sequence.</param>
		/// <param name="moduleIndex">The specified <paramref name="module"/>'s index relative to the OBREREN group. Default is 1.</param>
		/// <param name="cancel">The cancellation token used to interrupt the process.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value whenever notification of <paramref name="trigger"/> occurs.</returns>
		public static IObservable<object> ObrerenPollParameterAsync(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, IObservable<Unit> trigger, uint moduleIndex = 1u, CancellationToken cancel = default)
		{
			// SelectMany starts one read per trigger without waiting for earlier reads. If a read
			// takes longer than the trigger period, several reads overlap and results arrive in
			// completion order, not trigger order.
			return Observable.SelectMany(trigger, async (o) =>
			{
				// Because of ConfigureAwait(false), the value is emitted on whatever thread
				// completed the read, not on the subscriber's context. The same token goes to
				// every read, so once it is cancelled, each later read gets an already-cancelled
				// token.
				var result = await connection.ObrerenReadParameterAsync(module, tableID, subIndex, type, moduleIndex, cancel).ConfigureAwait(false);
				// We should ignore the output and just throw on error. If we return the ADS error code, we will detect a change in return value and could potentially trigger an endless loop. Only return the actual data because it seems reasonable to do so.
				result.ThrowOnError();
				// An exception from ThrowOnError faults the task, which SelectMany turns into
				// OnError, ending the sequence. A result of another runtime type would throw
				// InvalidCastException here, which also ends the sequence.
				return result.Value;
			});
		}

		/// <summary>
		/// Returns a sequence of module parameter values acquired at the specified polling interval.
		/// </summary>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="type">The data type of the parameter. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</param>
		/// <param name="period">The polling period.</param>
		/// <param name="moduleIndex">The specified <paramref name="module"/>'s index relative to the OBREREN group. Default is 1.</param>
		/// <param name="cancel">The <see cref="CancellationToken"/> used to interrupt the process.</param>
		/// <returns>An observable sequence that produces <see cref="object"/> value in each polling interval.</returns>
		public static IObservable<object> ObrerenPollParameterAsync(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, Type type, TimeSpan period, uint moduleIndex = 1u, CancellationToken cancel = default)
		{
			// Builds the same per-subscription timer trigger as the blocking overloads and passes
			// moduleIndex and cancel through unchanged.
			return connection.ObrerenPollParameterAsync(module, tableID, subIndex, type, Observable.Select(Observable.StartWith(Observable.Interval(period)), (long e) => Unit.Default), moduleIndex, cancel);
		}
		
		/// <summary>
		/// Returns a sequence of module parameter values acquired based on notifications of a specified observable sequence.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="trigger">The polling trigger sequence.</param>
		/// <param name="moduleIndex">The specified <paramref name="module"/>'s index relative to the OBREREN group. Default is 1.</param>
		/// <param name="cancel">The cancellation token used to interrupt the process.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value whenever notification of <paramref name="trigger"/> occurs.</returns>
		public static IObservable<T> ObrerenPollParameterAsync<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, IObservable<Unit> trigger, uint moduleIndex = 1u, CancellationToken cancel = default)
		{
			// Reads are not serialized, as in the untyped async overload, so results may arrive
			// out of trigger order.
			return Observable.SelectMany(trigger, async (o) =>
			{
				var result = await connection.ObrerenReadParameterAsync<T>(module, tableID, subIndex, moduleIndex, cancel).ConfigureAwait(false);
				// Any read error ends the sequence through OnError; an error is never emitted as a
				// value.
				result.ThrowOnError();
				return result.Value;
			});
		}
		
		/// <summary>
		/// Returns a sequence of module parameter values acquired at the specified polling interval.
		/// </summary>
		/// <typeparam name="T">The desired primitive type of the return value. Supported primitive types are Boolean, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, and TimeSpan. Or, a custom type which must provide a Parse(string) and ToString() method where the ToString() output must match the input format of respective Parse overload.</typeparam>
		/// <param name="connection">A valid ADS connection.</param>
		/// <param name="module">Contains information about the module to be accessed.</param>
		/// <param name="tableID">Specifies the table in the specified module that contains the current value of the parameter. In contrast to indexGroup, this parameter is only unique per module.</param>
		/// <param name="subIndex">Specifies the subindex of the parameter.</param>
		/// <param name="period">The polling period.</param>
		/// <param name="moduleIndex">The specified <paramref name="module"/>'s index relative to the OBREREN group. Default is 1.</param>
		/// <param name="cancel">The <see cref="CancellationToken"/> used to interrupt the operation.</param>
		/// <returns>An observable sequence that produces <typeparamref name="T"/> value in each polling interval.</returns>
		public static IObservable<T> ObrerenPollParameterAsync<T>(this IAdsConnection connection, ObrerenModule module, byte tableID, byte subIndex, TimeSpan period, uint moduleIndex = 1u, CancellationToken cancel = default)
		{
			// The timer is per subscription, as in the other period overloads, and moduleIndex and
			// cancel are forwarded.
			return connection.ObrerenPollParameterAsync<T>(module, tableID, subIndex, Observable.Select(Observable.StartWith(Observable.Interval(period)), (long e) => Unit.Default), moduleIndex, cancel);
		}
	}
	
	/// <summary>
	/// Supplies data for the <see cref="ObrerenReactiveExtensions.ObrerenPollParameterAnnotated{T}(IAdsConnection, ObrerenModule, byte, byte, TimeSpan)">ObrerenPollAnnotatedParameter</see> method.
	/// </summary>
	public class ObrerenParameterChangedEventArgs : EventArgs
	{
		private readonly ObrerenAddress _obrerenAddress;
		private readonly DateTimeOffset _dateTime;

		/// <summary>
		/// Gets a structure that uniquely identifies an OBREREN parameter by OBREREN area, module ID, TableID and parameter sub-index.
		/// </summary>
		public ObrerenAddress ObrerenAddress => _obrerenAddress;
		
		/// <summary>
		/// Gets the date and time the parameter had changed.
		/// </summary>
		public DateTimeOffset DateTime => _dateTime;

		/// <summary>
		/// Initializes a new instance of the <see cref="ObrerenParameterChangedEventArgs"/> class.
		/// </summary>
		/// <param name="address">A structure that uniquely identifies an OBREREN parameter by OBREREN area, module ID, TableID and parameter sub-index.</param>
		/// <param name="timeStamp">The date and time the parameter had changed.</param>
		public ObrerenParameterChangedEventArgs(ObrerenAddress address, DateTime timeStamp)
		{
			_obrerenAddress = address;
			// The DateTime converts implicitly to DateTimeOffset: a Local or Unspecified kind gets
			// the local UTC offset, and a Utc kind gets offset zero.
			_dateTime = timeStamp;
		}
	}
}

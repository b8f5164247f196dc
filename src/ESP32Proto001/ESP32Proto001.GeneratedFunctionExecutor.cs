/*
 * Binds each function invocation's inputs, then runs the event handler directly when the
 * invocation's entry point matches it. The context's input-binding feature turns the trigger
 * payload into arguments. The activator builds a handler instance, and that instance's Run
 * receives the first argument as an event array. The auto-startup hook calls the extension method,
 * which registers this executor as the single IFunctionExecutor service. An invocation with any
 * other entry point has its inputs bound but runs no code.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Context.Features;
using Microsoft.Azure.Functions.Worker.Invocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ESP32Proto001;
using System.ComponentModel;

namespace ESP32Proto001
{
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    internal class DirectFunctionExecutor : IFunctionExecutor
    {
        private readonly IFunctionActivator _functionActivator;

    /// <summary>
    /// Maps the handler's full class name to its runtime type, resolved once per executor from the
    /// assembly-qualified name.
    /// </summary>
    private readonly Dictionary<string, Type> types = new Dictionary<string, Type>{ { @"ESP32Proto001.ESP32ProtoFunction", Type.GetType(@"ESP32Proto001.ESP32ProtoFunction, ESP32Proto001, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") } };

        public DirectFunctionExecutor(IFunctionActivator functionActivator)
        {
            _functionActivator = functionActivator ?? throw new ArgumentNullException(nameof(functionActivator));
        }

        public async ValueTask ExecuteAsync(FunctionContext context)
        {
            var feature = context.Features.Get<IFunctionInputBindingFeature>();
            var inputBindingResult = await feature.BindFunctionInputAsync(context);
            var inputArguments = inputBindingResult.Values;

        // The comparison is ordinal, so the entry point must match the metadata string exactly,
        // case included.
        if (string.Equals(context.FunctionDefinition.EntryPoint, @"ESP32Proto001.ESP32ProtoFunction.Run", StringComparison.Ordinal))
        {
            var instanceType = types[@"ESP32Proto001.ESP32ProtoFunction"];
            // Argument 0 is the events parameter; the cast requires the binding to have produced
            // an EventData array.
            await (_functionActivator.CreateInstance(instanceType, context) as ESP32ProtoFunction).Run((global::Azure.Messaging.EventHubs.EventData[])inputArguments[0]);
        }
        }
    }

    public static class FunctionExecutorHostBuilderExtensions
    {
        public static IHostBuilder ConfigureGeneratedFunctionExecutor(this IHostBuilder builder)
        {
          return builder.ConfigureServices(s =>
                  {
                      // As a singleton, one executor and its type map serve every invocation.
                      s.AddSingleton<IFunctionExecutor, DirectFunctionExecutor>();
                  });
        }
    }
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class FunctionExecutorAutoStartup : IAutoConfigureStartup
    {
        public void Configure(IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureGeneratedFunctionExecutor();
        }
    }
}

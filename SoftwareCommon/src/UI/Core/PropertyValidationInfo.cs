using System;
using System.Collections.Generic;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Class for storing property validation info within BaseViewModel, however it is kept separately for encapsulation
/// </summary>
internal class PropertyValidationInfo(Func<string> validationFunction)
{
    /// <summary>
    /// A list of <see cref="ViewModelCommand"/> that will be executeable-changed when this property's error status has changed
    /// </summary>
    public List<ViewModelCommand> DependentCommands { get; } = [];
    
    /// <summary>
    /// A list of extra properties that should be treated as HasError changing when this property has error 
    /// </summary>
    public List<string> LinkedProperties { get; } = [];
    
    /// <summary>
    /// The current error string of this property
    /// </summary>
    public string? CurrentError { get; set; }
    
    /// <summary>
    /// The function to call to get the error
    /// </summary>
    public Func<string> ValidationFunction { get; } = validationFunction;
}

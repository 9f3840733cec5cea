/*
 * Writes objects as raw bytes into unmanaged memory and rebuilds them, with a descriptor tree
 * holding the type and length information that the buffer itself lacks. The static constructor
 * binds one generic serializer and deserializer for each listed primitive, and for each array of
 * it, into immutable lookup tables. Serialize and Deserialize first look up the exact type in
 * those tables. Otherwise they walk an object's instance fields recursively and pack the fields'
 * bytes end to end without padding. The descriptor returned by Serialize must be passed back to
 * Deserialize, which relies on the same field order and lengths.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace SoftwareCommon.Utilities;

public static partial class ByteSerializer
{
   /// <summary>
   /// Lookup keys are exact runtime types, so only these types and their one-dimensional arrays get
   /// table entries. An enum or a string has no entry here, and IsComplexType also excludes them,
   /// so Serialize and Deserialize throw NotSupportedException for them.
   /// </summary>
   private static readonly IImmutableList<Type> UnmanagedTypes =
      ImmutableList.Create(
         typeof(bool),
         typeof(sbyte),
         typeof(short),
         typeof(int),
         typeof(long),
         typeof(byte),
         typeof(ushort),
         typeof(uint),
         typeof(ulong),
         typeof(float),
         typeof(double),
         typeof(char));

   /// <summary>
   /// Filled once in the static constructor and only read afterwards, so lookups need no locking.
   /// </summary>
   private static readonly IImmutableDictionary<Type, SerializeDelegate> Serializers;
   private static readonly IImmutableDictionary<Type, DeserializeDelegate> Deserializers;
   /// <summary>
   /// Shared across threads. GetOrAdd stores and returns a single field list per type, even if the
   /// factory runs more than once under contention.
   /// </summary>
   private static readonly ConcurrentDictionary<Type, IImmutableList<FieldInfo>> ComplexTypeFieldsCache = new();

   /// <summary>
   /// Runs once before first use. An exception thrown here reaches callers as a
   /// TypeInitializationException and leaves the class unusable.
   /// </summary>
   static ByteSerializer()
   {
      // Enumerate unmanaged types and generate serializers & deserializers

      var serializersBuilder = ImmutableDictionary.CreateBuilder<Type, SerializeDelegate>();
      var deserializersBuilder = ImmutableDictionary.CreateBuilder<Type, DeserializeDelegate>();

      foreach (var unmanagedType in UnmanagedTypes)
      {
         // NonPublic | Static finds the private generic definition, and MakeGenericMethod closes
         // it over the current type, so the delegate is built once instead of using reflection on
         // every call.
         var serializeMethod = typeof(ByteSerializer)
            .GetMethod(nameof(SerializeUnmanaged), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(unmanagedType);
         var deserializeMethod = typeof(ByteSerializer)
            .GetMethod(nameof(DeserializeUnmanaged), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(unmanagedType);

         serializersBuilder[unmanagedType] = (SerializeDelegate)Delegate.CreateDelegate(typeof(SerializeDelegate), serializeMethod);
         deserializersBuilder[unmanagedType] = (DeserializeDelegate)Delegate.CreateDelegate(typeof(DeserializeDelegate), deserializeMethod);

         var serializeArrayMethod = typeof(ByteSerializer)
            .GetMethod(nameof(SerializeUnmanagedArray), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(unmanagedType);
         var deserializeArrayMethod = typeof(ByteSerializer)
            .GetMethod(nameof(DeserializeUnmanagedArray), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(unmanagedType);

         // The array type, e.g. int[] for int, gets its own key next to the element type.
         serializersBuilder[unmanagedType.MakeArrayType()] =
            (SerializeDelegate)Delegate.CreateDelegate(typeof(SerializeDelegate), serializeArrayMethod);
         deserializersBuilder[unmanagedType.MakeArrayType()] =
            (DeserializeDelegate)Delegate.CreateDelegate(typeof(DeserializeDelegate), deserializeArrayMethod);
      }

      Serializers = serializersBuilder.ToImmutable();
      Deserializers = deserializersBuilder.ToImmutable();

      // Make sure there are deserializers for all serializers
      foreach (var serializableType in Serializers.Keys)
      {
         // Guards against a writer being registered without the matching reader, which would
         // otherwise only surface later in Deserialize.
         if (!Deserializers.ContainsKey(serializableType))
         {
            throw new InvalidOperationException($"No deserializer found for type {serializableType.FullName}.");
         }
      }
   }

   #region API

   /// <summary>
   /// Writes data starting at destPtr and returns the byte count. No bounds are checked, so the
   /// caller must supply a large enough buffer. Example: a boxed int finds its table entry, writes
   /// 4 bytes and yields the descriptor {DataType = int, Length = 4}. Null data fails at GetType.
   /// </summary>
   public static unsafe int Serialize(object data, byte* destPtr, out SerializedDescriptorEntry descriptor)
   {
      var type = data.GetType();

      if (Serializers.GetValueOrDefault(type) is { } serializeMethod)
      {
         var length = serializeMethod(data, destPtr);
         descriptor = new SerializedDescriptorEntry {DataType = type, Length = length};
         return length;
      }

      // The field walk is used only when no table entry exists, and SerializeComplexType fills the
      // descriptor.
      if (IsComplexType(type))
      {
         return SerializeComplexType(data, destPtr, out descriptor);
      }

      throw new NotSupportedException($"Serialization for type {type.FullName} is not supported.");
   }

   /// <summary>
   ///    Deserializes a reference object from the provided memory address.
   /// </summary>
   /// <param name="srcPtr">The from buffer to read data from.</param>
   /// <param name="descriptor">The descriptor that indicates the data type to expect.</param>
   /// <returns>The deserialized object.</returns>
   public static unsafe object Deserialize(byte* srcPtr, SerializedDescriptorEntry descriptor)
   {
      // Dispatch uses the descriptor's DataType, not the bytes, so the descriptor must be the one
      // Serialize produced for this memory.
      var dataType = descriptor.DataType;

      if (Deserializers.GetValueOrDefault(dataType) is { } deserializeMethod)
      {
         return deserializeMethod(srcPtr, descriptor);
      }

      if (IsComplexType(dataType))
      {
         return DeserializeComplexType(srcPtr, descriptor);
      }

      throw new NotSupportedException($"Deserialization for type {dataType.FullName} is not supported.");
   }

   #endregion

   #region Generic Serializers

   /// <summary>
   /// Each field is serialized by a recursive Serialize call, so nested objects become nested
   /// descriptors. Example: a class with an int field then a double field writes 4 and then 8
   /// bytes, returning 12 with child lengths 4 and 8.
   /// </summary>
   private static unsafe int SerializeComplexType(object data, byte* destPtr, out SerializedDescriptorEntry descriptor)
   {
      var type = data.GetType();
      var fields = GetComplexTypeFields(type);

      var fieldDescriptorBuilder = ImmutableArray.CreateBuilder<SerializedDescriptorEntry>();
      var length = 0;
      foreach (var field in fields)
      {
         // A null field value is passed on and fails in Serialize at GetType.
         var value = field.GetValue(data)!;
         var subLength = Serialize(value, destPtr + length, out var fieldDescriptor);
         fieldDescriptorBuilder.Add(fieldDescriptor);
         length += subLength;
      }

      // FieldInfos is stored alongside FieldDescriptors so that deserialization can pair each
      // child descriptor with its field by index.
      descriptor = new SerializedDescriptorEntry
      {
         DataType = type,
         Length = length,
         FieldDescriptors = fieldDescriptorBuilder.ToImmutable(),
         FieldInfos = fields
      };
      return length;
   }

   private static unsafe object DeserializeComplexType(byte* srcPtr, SerializedDescriptorEntry descriptor)
   {
      var type = descriptor.DataType;

      // Deserialize field values once, store them in a dictionary indexed by lowercase field/parameter names
      Dictionary<string, (FieldInfo Field, object Value)> dataMap = new();

      // Advances by each child's recorded Length, which mirrors the offsets used in
      // SerializeComplexType.
      var bytesRead = 0;
      for (var i = 0; i < descriptor.FieldDescriptors.Count; ++i)
      {
         var field = descriptor.FieldInfos[i];
         var fieldDescriptor = descriptor.FieldDescriptors[i];
         var value = Deserialize(srcPtr + bytesRead, fieldDescriptor);
         bytesRead += fieldDescriptor.Length;

         // Handle possible auto-generated backing field names (generated from required init-only properties)
         var key = field.Name.TrimStart('<')// workaround for backing fields
            .Split('>')[0] // workaround for backing fields
            .ToLower();
         // An auto-property backing field named <Width>k__BackingField becomes "width", so it can
         // match a constructor parameter named width, while a plain field _width keeps its
         // underscore. Equal keys overwrite each other, so when a base class and a derived class
         // share a lowercased name, the base field wins because it is read later.
         dataMap[key] = (field, value);
      }

      // Prefer parameterless constructor...
      var constructor = type.GetConstructor(Type.EmptyTypes);

      object deserializedObject;

      // ...otherwise use the first constructor; a struct that declares none starts from its default
      // value
      if (constructor != null || (type.IsValueType && type.GetConstructors().Length == 0))
      {
         // Activator.CreateInstance covers the struct case and yields the struct's default value.
         deserializedObject = constructor?.Invoke(null) ?? Activator.CreateInstance(type)!;
      }
      else
      {
         // GetConstructors returns only public constructors. Each parameter must match a field key
         // case-insensitively, or the method throws.
         constructor = type.GetConstructors().FirstOrDefault();
         if (constructor == null)
         {
            throw new InvalidOperationException($"No constructor found for type {type.FullName}.");
         }

         // Initialize a dictionary of constructor parameters with deserialized values from static type information
         var parameters = constructor.GetParameters();
         var constructorParameterValues = new object[parameters.Length];
         for (var i = 0; i < parameters.Length; i++)
         {
            var parameter = parameters[i];
            var parameterName = parameter.Name!.ToLower();
            if (!dataMap.TryGetValue(parameterName, out var valueTuple))
            {
               throw new InvalidOperationException(
                  $"No value found for constructor parameter '{parameterName}' of type {type.FullName}.");
            }

            constructorParameterValues[i] = valueTuple.Value;
            // Removing the entry stops the field from being assigned a second time after
            // construction.
            dataMap.Remove(parameterName);
         }

         deserializedObject = constructor.Invoke(constructorParameterValues);
      }

      // Set properties
      foreach (var (field, value) in dataMap.Values)
      {
         // The remaining fields are written by reflection after construction, overwriting whatever
         // the constructor set in them.
         field.SetValue(deserializedObject, value);
      }

      return deserializedObject;
   }

   #endregion

   #region Unmanaged Serializers & Deserializers

   /// <summary>
   /// Writes exactly sizeof(T) bytes, e.g. 1 for bool, 2 for char and 8 for double. The unboxing
   /// cast requires the boxed value to be exactly T.
   /// </summary>
   private static unsafe int SerializeUnmanaged<T>(object data, byte* destPtr) where T : unmanaged
   {
      *(T*)destPtr = (T)data;
      return sizeof(T);
   }

   /// <summary>
   /// Ignores the descriptor and reads sizeof(T) bytes from srcPtr.
   /// </summary>
   private static unsafe object DeserializeUnmanaged<T>(byte* srcPtr, SerializedDescriptorEntry descriptor)
      where T : unmanaged => *(T*)srcPtr;

   #endregion

   #region Private Helpers

   private unsafe delegate int SerializeDelegate(object data, byte* destPtr);

   private unsafe delegate object DeserializeDelegate(byte* srcPtr, SerializedDescriptorEntry descriptor);

   /// <summary>
   /// A type needs at least one instance field somewhere in its hierarchy. Calling this also fills
   /// the field cache for the type.
   /// </summary>
   private static bool IsComplexType(Type t) => !t.IsPrimitive && !t.IsEnum && t != typeof(string) &&
                                                GetComplexTypeFields(t).Count > 0;

   /// <summary>
   /// Cached per type, so the field order stays fixed for the life of the process. Each class of
   /// the hierarchy gives its own fields, so the private fields of base classes are included.
   /// </summary>
   private static IImmutableList<FieldInfo> GetComplexTypeFields(Type type)
      => ComplexTypeFieldsCache.GetOrAdd(type, t =>
      {
         // Walks from the type up to object, so derived fields come before base fields.
         var fields = ImmutableArray.CreateBuilder<FieldInfo>();
         for (var declaringType = t; declaringType != null; declaringType = declaringType.BaseType)
         {
            fields.AddRange(declaringType.GetFields(BindingFlags.NonPublic | BindingFlags.Public |
                                                    BindingFlags.Instance | BindingFlags.DeclaredOnly));
         }

         return fields.ToImmutable();
      });

   #endregion
}

/// <summary>
/// One node per serialized value. FieldDescriptors and FieldInfos are set only for complex types
/// and stay null for table-handled types. System.Text.Json skips FieldInfos.
/// </summary>
public record SerializedDescriptorEntry
{
   public Type DataType { get; init; } = null!;
   /// <summary>
   /// The number of bytes the value occupies, including all of its nested fields.
   /// </summary>
   public int Length { get; init; }
   public IImmutableList<SerializedDescriptorEntry> FieldDescriptors { get; init; } = null!;
   [JsonIgnore] public IImmutableList<FieldInfo> FieldInfos { get; init; } = null!;
}

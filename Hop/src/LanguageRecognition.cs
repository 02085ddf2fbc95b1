/*
 * Asks the native Windows text-mapping service for the language of a piece of text, returning its
 * name as a string or null. Detect picks a service by GUID, runs recognition over the whole text
 * and reads the first result range. Each native resource is freed in reverse order of acquisition
 * by nested finally blocks.
 */
using System.Runtime.InteropServices;
namespace Hop;
static class LanguageRecognition{
 /// <summary>
 /// These structs mirror native layouts, so field order and types must not change. Each Size field
 /// tells the native side how large the struct is.
 /// </summary>
 struct Options{public nuint Size;public nint Category,InputLanguage,OutputLanguage,InputScript,OutputScript,InputType,OutputType,ServiceGuid;public uint Flags;}
 struct Bag{public nuint Size;public nint Ranges;public uint Count;public nint ServiceData;public uint ServiceSize;public nint CallerData;public uint CallerSize;public nint Context;}
 struct Range{public uint Start,End;public nint Description;public uint DescriptionLength;public nint Data;public uint DataSize;}
 [DllImport("elscore.dll",EntryPoint="MappingGetServices")] static extern int MappingGetServices(ref Options options,out nint services,out uint count);
 [DllImport("elscore.dll",ExactSpelling=true,CharSet=CharSet.Unicode)] static extern int MappingRecognizeText(nint service,string text,uint length,uint start,nint options,ref Bag bag);
 [DllImport("elscore.dll")] static extern int MappingFreePropertyBag(ref Bag bag);
 [DllImport("elscore.dll")] static extern int MappingFreeServices(nint services);
 /// <summary>
 /// Text shorter than 20 characters after trimming returns null without any native call. The result
 /// is UTF-16, so DataSize/2 gives the character count, and only the part before the first NUL is
 /// returned. The property bag is freed only after recognition succeeds.
 /// </summary>
 internal static string? Detect(string text){if(text.Trim().Length<20)return null;var guid=Marshal.AllocHGlobal(16);try{Marshal.StructureToPtr(new Guid("CF7E00B1-909B-4D95-A8F4-611F7C377702"),guid,false);var options=new Options{Size=(nuint)Marshal.SizeOf<Options>(),ServiceGuid=guid,Flags=2};if(MappingGetServices(ref options,out var services,out var count)<0)return null;try{var bag=new Bag{Size=(nuint)Marshal.SizeOf<Bag>()};if(count==0||MappingRecognizeText(services,text,(uint)text.Length,0,0,ref bag)<0)return null;try{if(bag.Count==0)return null;var range=Marshal.PtrToStructure<Range>(bag.Ranges);return Marshal.PtrToStringUni(range.Data,(int)range.DataSize/2)?.Split('\0')[0];}finally{MappingFreePropertyBag(ref bag);}}finally{MappingFreeServices(services);}}finally{Marshal.FreeHGlobal(guid);}}
}

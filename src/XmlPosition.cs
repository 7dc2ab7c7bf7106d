using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Tia.Core
{
    /// Position (line/column) taken from the text of the .NET XML exceptions.
    /// XmlPosition reads the cited line from the XML file and turns the cited position into
    /// the opening tag of the element there, with its ID.
    public static class XmlPosition
    {
        /// Key in Exception.Data carrying the element reference.
        public const string DataKey="tia.xmlAt";

        /// <summary>
        /// Matches the position wording of XmlException messages, e.g. "at line number 12 at line
        /// position 5".
        /// </summary>
        private static readonly Regex Position=new Regex(@"at line number (\d+) at line position (\d+)",RegexOptions.IgnoreCase);
        /// <summary>
        /// \G pins the match to the index passed to Match. Only a start tag beginning exactly at
        /// that '&lt;' is accepted; closing tags, comments and "&lt;?" fail because a letter or '_'
        /// must follow.
        /// </summary>
        private static readonly Regex StartTag=new Regex(@"\G<([A-Za-z_][\w.:-]*)([^<>]*)>");
        /// <summary>
        /// Only a double-quoted, case-sensitive ID attribute is recognised.
        /// </summary>
        private static readonly Regex IdAttr=new Regex(@"\sID=""([^""]*)""");
        private const int SnippetChars=120;

        /// Runs the call; on an exception, notes the XML position on it and rethrows it unchanged.
        public static T Import<T>(string file,Func<T> call)
        {
            // The filter runs before unwinding and returns false, so the original exception
            // propagates with its stack intact.
            try{ return call(); }
            catch(Exception ex) when(Note(ex,file)){ throw; }
        }

        /// Exception filter: records the reference in Exception.Data and never catches the exception.
        /// The file is reread on the error path only, silently over any failure.
        public static bool Note(Exception ex,string file)
        {
            try{
                // The first exception in the chain whose message holds a position is used. The
                // reference is then stored on every exception of the chain, so From finds it at
                // any level.
                for(var current=ex;current!=null;current=current.InnerException){
                    if(!Position.IsMatch(current.Message??"")) continue;
                    var xml=File.ReadAllText(file);
                    var element=ElementAt(current.Message,xml);
                    if(element!=null)
                        for(var entry=ex;entry!=null;entry=entry.InnerException) entry.Data[DataKey]=element;
                    break;
                }
            }catch{}
            return false;
        }

        /// Element reference recorded on any exception of the chain, or null.
        public static string From(Exception ex)
        {
            for(var current=ex;current!=null;current=current.InnerException)
                if(current.Data[DataKey] is string element) return element;
            return null;
        }

        /// Line/element/ID and a snippet from a 'line/position' in the .NET message, or null when undetermined.
        public static string ElementAt(string message,string xml)
        {
            var position=Position.Match(message??"");
            if(!position.Success||xml==null) return null;
            int line,column;
            if(!int.TryParse(position.Groups[1].Value,out line)
                || !int.TryParse(position.Groups[2].Value,out column)
                || line<1 || column<1) return null;
            var start=0;
            for(var current=1;current<line;current++){
                start=xml.IndexOf('\n',start)+1;
                if(start==0) return null;
            }
            var end=xml.IndexOf('\n',start);
            // Columns are 1-based: a line starting at offset 40 with column 5 gives index 44. A
            // position past the line end yields null.
            var index=start+column-1;
            if(index>=(end<0?xml.Length:end)) return null;
            var open=xml.LastIndexOf('<',index);
            if(open<0) return null;
            string elementName=null,elementId=null;
            // Walks back over each '<'. The first start tag found supplies the name, and the
            // nearest preceding start tag that carries an ID overrides it. Stopping at cursor 0
            // keeps LastIndexOf from being called with -1.
            for(var cursor=open;cursor>=0 && elementId==null;cursor=cursor==0?-1:xml.LastIndexOf('<',cursor-1)){
                var tag=StartTag.Match(xml,cursor);
                if(!tag.Success) continue;
                if(elementName==null) elementName=tag.Groups[1].Value;
                var attribute=IdAttr.Match(tag.Groups[2].Value);
                if(attribute.Success){
                    elementName=tag.Groups[1].Value;
                    elementId=attribute.Groups[1].Value;
                }
            }
            if(elementName==null) return null;
            // The snippet is at most 120 characters from the '<', with whitespace runs, including
            // line breaks, collapsed to one space.
            var snippet=Regex.Replace(xml.Substring(open,Math.Min(SnippetChars,xml.Length-open)),@"\s+"," ");
            return "xml line "+line+" position "+column+": <"+elementName
                +(elementId!=null?" ID=\""+elementId+"\"":"")+"> near: "+snippet;
        }
    }
}

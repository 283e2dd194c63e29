/*
 * Plain data holders for a business template: its key, name and description, plus lists of article
 * types, each with a SaftProductType, and families that each carry an ArticleType string. ToString
 * returns Name, so list controls show the template's name.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Zenvitor.SystemAdmin
{
    internal sealed class TemplateArticleType
    {
        public string Name{get;set;}
        public string SaftProductType{get;set;}
    }
    internal sealed class TemplateFamily
    {
        public string Name{get;set;}
        public string Description{get;set;}
        public string ArticleType{get;set;}
    }
    internal sealed class BusinessTemplate
    {
        public string Key{get;set;}
        public string Name{get;set;}
        public string Description{get;set;}
        public List<TemplateArticleType> ArticleTypes{get;set;}
        public List<TemplateFamily> Families{get;set;}
        internal string SourcePath{get;set;}
        public override string ToString()
        {
            return Name;
        }
    }
}

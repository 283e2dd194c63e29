using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;

namespace Zenvitor.SystemAdmin
{
    /// <summary>The access grant created or confirmed for a new administrative user.</summary>
    internal sealed class WarehousePermissionGrant
    {
        internal int WarehouseId;
        internal string WarehouseName;
        internal readonly List<string> AddedKeys=new List<string>();
    }

    /// <summary>Safely grants warehouse access through the selected profile without replacing existing rights.</summary>
    internal static class WarehousePermissionService
    {
        internal static WarehousePermissionGrant EnsureAtLeastOne(OleDbConnection connection,OleDbTransaction transaction,int profileId,long preferredWarehouseId,
            int maximumLevel,bool includeDelete)
        {
            if(connection==null)throw new ArgumentNullException("connection");
            if(profileId==0)throw new InvalidOperationException("O perfil do utilizador não pode ser zero.");
            DataTable warehouses=Read(connection,transaction,"SELECT ID,NOME FROM SUB_UNIDADES WHERE NivelAutorizacao IS NULL OR NivelAutorizacao<=? ORDER BY NOME,ID",maximumLevel);
            if(warehouses.Rows.Count==0)throw new InvalidOperationException("Não existe qualquer armazém disponível. Crie pelo menos um armazém antes de criar o utilizador.");
            Dictionary<int,string> allowedWarehouses=warehouses.Rows.Cast<DataRow>().ToDictionary(
                row=>Convert.ToInt32(row["ID"],CultureInfo.InvariantCulture),row=>Convert.ToString(row["NOME"],CultureInfo.CurrentCulture));
            var existing=new HashSet<string>(Read(connection,transaction,"SELECT CHAVE FROM NAVEGADOR_PERMISSOES WHERE UTILIZADOR_PERFIL=?",profileId).Rows.Cast<DataRow>()
                .Select(row=>Convert.ToString(row["CHAVE"],CultureInfo.InvariantCulture)),StringComparer.OrdinalIgnoreCase);
            int warehouseId=preferredWarehouseId!=0&&allowedWarehouses.ContainsKey(checked((int)preferredWarehouseId))
                ?checked((int)preferredWarehouseId):allowedWarehouses.Keys.FirstOrDefault(id=>existing.Any(key=>IsWarehouseKey(key,id)));
            if(warehouseId==0)warehouseId=allowedWarehouses.Keys.First();
            string root="Armazem;"+warehouseId.ToString(CultureInfo.InvariantCulture);
            var needed=new List<string>{root,root+";view",root+";edit"};if(includeDelete)needed.Add(root+";del");
            var grant=new WarehousePermissionGrant{WarehouseId=warehouseId,WarehouseName=allowedWarehouses[warehouseId]};
            object maximum=Read(connection,transaction,"SELECT MAX(ID) AS MaxId FROM NAVEGADOR_PERMISSOES").Rows[0][0];
            int maxId=maximum==DBNull.Value?0:Math.Max(0,Convert.ToInt32(maximum,CultureInfo.InvariantCulture));
            foreach(string key in needed.Where(key=>!existing.Contains(key)))
            {
                CompanyBootstrap.Insert(connection,transaction,"NAVEGADOR_PERMISSOES",new Dictionary<string,object>{
                    {"ID",maxId=checked(maxId+1)},{"UTILIZADOR_PERFIL",profileId},{"CHAVE",key},{"MODULO","Artigos"},{"PERMITE",true}});
                existing.Add(key);grant.AddedKeys.Add(key);
            }
            return grant;
        }

        static bool IsWarehouseKey(string key,int warehouseId)
        {
            string root="Armazem;"+warehouseId.ToString(CultureInfo.InvariantCulture);
            return string.Equals(key,root,StringComparison.OrdinalIgnoreCase)
                ||(key??string.Empty).StartsWith(root+";",StringComparison.OrdinalIgnoreCase);
        }

        static DataTable Read(OleDbConnection connection,OleDbTransaction transaction,string sql,params object[] values)
        {using(var command=new OleDbCommand(sql,connection,transaction)){foreach(object value in values)command.Parameters.AddWithValue("p",value);
            var table=new DataTable();using(var adapter=new OleDbDataAdapter(command))adapter.Fill(table);return table;}}
    }
}

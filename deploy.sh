#!/bin/bash
# Builds the site with its example scenario and the SQL Server stand-in, deploys them to /var/www/html and (re)starts Apache.
set -e
cd "$(dirname "$0")"
site=/var/www/html
for project in src/Service.csproj ScenarioExample/ScenarioExample.csproj stubs/SqlServer/SqlServerStandIn.csproj
do
    dotnet build "$project" -c Release -o "$site/bin"
done
cp src/Global.asax src/Tester.asmx src/Tester.aspx src/Web.config "$site/"
mkdir -p "$site/App_Data"
chown www-data:www-data "$site/App_Data"
apache2ctl restart
